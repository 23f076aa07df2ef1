/*
 * Downsamples a chromatogram for plotting by splitting it into time bins and keeping the highest
 * intensity of each bin. The bin width is derived from the run length. MaxPerBin reads times and
 * intensities from the read result and writes the reduced arrays and the bin width into the plot
 * data object. When the input is missing, empty or has arrays of different lengths, the plot data
 * is left untouched.
 */
using System.Collections.Generic;
using System.Linq;
using Brimerel.ICSCommon.Model.Inst;

namespace Agent.InstrumentConfigReporter.Acquisition
{
    public class PointReduction
    {
        public static void MaxPerBin(ReducedChroPlotData reducedChroPlotData, RawFileChroDataReadResult readChroResult)
        {
            if(readChroResult.ChromatogramData == null
                || readChroResult.ChromatogramData.IntensitiesArray.Length < 1
                || readChroResult.ChromatogramData.TimesArray.Length != readChroResult.ChromatogramData.IntensitiesArray.Length)
            {
                return;
            }
            List<double> intensities = new List<double>();
            List<double> times = new List<double>();

            //Traverse the entire array collection and save the highest point data to a list，
            //The time interval between two bins is sampleRateTimeBin. 
            double currentHighestIntensity = 0;
            double previousBinStartTime = readChroResult.ChromatogramData.TimesArray[0];
            double maxExpTimeSomeDeviceMayExceed = System.Math.Max(readChroResult.ExpectedRunTime, readChroResult.ChromatogramData.TimesArray.Last());
            // The longer of the expected run time and the last sample time is rounded down to a
            // multiple of ten and divided by ten, with 1 used for anything under ten. For example,
            // 37.5 gives 30/10 = 3, so the bin is 3/240 = 0.0125; 8 gives 1/240, about 0.00417.
            double maxTimeUsedForSampleRate = maxExpTimeSomeDeviceMayExceed < 10 ? 1 : (maxExpTimeSomeDeviceMayExceed - (maxExpTimeSomeDeviceMayExceed % 10)) / 10;  //Make time intervals an integer.
            double sampleRateTimeBin = (1.0 / 240.0) * maxTimeUsedForSampleRate;
            for (int index = 0; index < readChroResult.ChromatogramData.TimesArray.Length; index++)
            {
                var thisTime = readChroResult.ChromatogramData.TimesArray[index];
                if (readChroResult.ChromatogramData.IntensitiesArray[index] > currentHighestIntensity)
                    currentHighestIntensity = readChroResult.ChromatogramData.IntensitiesArray[index];

                bool isLastPoint = (index == (readChroResult.ChromatogramData.TimesArray.Length-1));
                // A bin closes at the first point at least one bin width after its start,
                // including that point, and the last point always closes the final bin. The stored
                // time is the midpoint of the bin's start and closing times, and the next bin
                // starts at the following sample's time. A single sample at 2.0 gives one point at
                // 2.0.
                if ((thisTime - previousBinStartTime) >= sampleRateTimeBin || isLastPoint)
                {
                    intensities.Add(currentHighestIntensity);
                    times.Add((thisTime + previousBinStartTime) / 2);
                    // Resetting to 0 means a bin whose intensities are all zero or negative
                    // reports 0.
                    currentHighestIntensity = 0;
                    if (!isLastPoint)
                        previousBinStartTime = readChroResult.ChromatogramData.TimesArray[index+1];
                }
            }
            reducedChroPlotData.Times = times.ToArray();
            reducedChroPlotData.Intensities = intensities.ToArray();
            reducedChroPlotData.SampleRateTimeBinMinutes = sampleRateTimeBin;
        }
    }
}
