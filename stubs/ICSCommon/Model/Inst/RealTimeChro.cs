// Stand-in for the cloud platform's shared model library (Brimerel.ICSCommon); see README.md.
using System.Collections.Generic;
using Brimerel.ICSCommon.Model.Enums;

namespace Brimerel.ICSCommon.Model.Inst
{
    /// <summary>
    /// The real-time chromatogram of a status update: either a full plot (RealTimeChroData) or the
    /// points added since the last read scan (RTAddPoints). Times are in minutes.
    /// </summary>
    public class RTUpdate
    {
        public RealTimeChroData RealTimeChroData { get; set; }
        public RTAddPoints RTAddPoints { get; set; }
    }

    public class RealTimeChroData
    {
        public RealTimeChroState State { get; set; }
        public ChroPlotData ChroPlotData { get; set; }
        public int? LastReadScan { get; set; }
    }

    public class ChroPlotData
    {
        public string Title { get; set; }
        public double FileStartTime { get; set; }
        public double FileEndTime { get; set; }
        public double MaxIntensity { get; set; }
        public double SampleRateTimeBinMinutes { get; set; }
        public List<ChroDataPoint> Points { get; set; }
    }

    public class ChroDataPoint
    {
        public ChroDataPoint(double time, double intensity)
        {
            Time = time;
            Intensity = intensity;
        }

        public double Time { get; set; }
        public double Intensity { get; set; }
    }

    public class RTAddPoints
    {
        public List<ChroDataPoint> AdditionalPoints { get; set; }
        public int LastReadScan { get; set; }
        public double FileEndTime { get; set; }
        public double MaxIntensity { get; set; }
    }

    /// <summary>A chromatogram reduced to one point per time bin.</summary>
    public class ReducedChroPlotData
    {
        public double[] Times { get; set; } = new double[0];
        public double[] Intensities { get; set; } = new double[0];
        public double SampleRateTimeBinMinutes { get; set; }
    }

    /// <summary>A chromatogram trace as read from a raw file.</summary>
    public class ChromatogramData
    {
        public double[] TimesArray { get; set; }
        public double[] IntensitiesArray { get; set; }
    }
}
