/*
 * Produces real-time chromatogram updates for the current acquisition, one RTUpdate per call to
 * ReadChro. Settings, unsupported-software flags and the run state decide the reported state. Only
 * while acquiring does it read new TIC points, through the IRawfileChroDataReader given to
 * SetChroDataReader. CurrentRealtimeChroState remembers the last scan read and the highest
 * intensity seen for one raw file, so the first read of a file returns a full plot and later reads
 * return only added points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.ICSCommon.Model.Inst;
using Brimerel.ICSCommon.Model.Db;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Enums;
using System.IO;
using BrimerelFisher.Foundation.Configuration;
using BrimerelFisher.Foundation.Acquisition;
using Brimerel.Agent.Service.Model.Comm;

namespace Agent.InstrumentConfigReporter.Acquisition
{
    public interface IRawfileChroDataReader : IDisposable
    {
        RawFileChroDataReadResult ReadChroDataFromRawFile(int? lastReadScan, string acqSampleId);
    }

    /// <summary>
    /// Per-file progress; LastReadScan null means nothing has been read from RawFileName yet.
    /// </summary>
    public class CurrentRealtimeChroState
    {
        public int? LastReadScan { get; set; }
        public string RawFileName { get; set; }

        public double MaxIntensity { get; set; }
    }

    public class RealTimeChroMonitor
    {
        private IRawfileChroDataReader _rawfileChroDataReader;
        private CurrentRealtimeChroState _currentRealtimeChroState = new CurrentRealtimeChroState();
        public bool IsTraceFinder4_1Installed { get; set; } = false;
        public bool IsXCalibur4_0OrOlderVersionInstalled { get; set; } = false;

        public RealTimeChroMonitor()
        {
            ResetState();
        }

        /// <summary>
        /// Replaces the whole state object, so LastReadScan is null and MaxIntensity is 0
        /// afterwards, and the next read of the named file starts from scan 1.
        /// </summary>
        private void ResetState(string rawfileNameFull = null)
        {
            _currentRealtimeChroState = new CurrentRealtimeChroState
            {
                RawFileName = rawfileNameFull
            };
        }


        /// <summary>
        /// Must be called before ReadChro reaches an acquiring sample; otherwise the read throws
        /// inside the try block and ReadChro returns null.
        /// </summary>
        internal void SetChroDataReader(IRawfileChroDataReader reader)
        {
            _rawfileChroDataReader = reader;
        }

        /// <summary>
        /// Returns null only when an exception is raised; every early exit returns an update whose
        /// state says why no points were added.
        /// </summary>
        public RTUpdate ReadChro(RunState runState, AcquisitionSample sample)
        {
            try
            {
                RTUpdate rt = new RTUpdate();
                rt.RealTimeChroData = new RealTimeChroData();

                if (!ICAgentSettingsInstance.InstSettings.RealTimeChroIsEnabled)
                {
                    rt.RealTimeChroData.State = RealTimeChroState.Off;
                    return rt;
                }

                //TraceFinder version 4.1
                if (IsTraceFinder4_1Installed)
                {
                    rt.RealTimeChroData.State = RealTimeChroState.UnSupportedModel;
                    return rt;
                }
                //Xcalibur version 4.0
                if (IsXCalibur4_0OrOlderVersionInstalled)
                {
                    rt.RealTimeChroData.State = RealTimeChroState.UnSupportedXcaliburVersion;
                    return rt;
                }

                switch (runState)
                {
                    case RunState.Acquiring:
                        rt.RealTimeChroData.State = RealTimeChroState.Acquiring;
                        break;
                    case RunState.PreparingToAcquire:
                    case RunState.Injecting:
                    case RunState.InjectionComplete:
                    case RunState.InjectUnsuccessful:
                    case RunState.Equilibrating:
                    case RunState.EquilibrationComplete:
                    case RunState.EquilibrationUnsuccessful:
                    case RunState.WaitingForContactClosure:
                    case RunState.ContactClosure:
                    case RunState.PostProcessing:
                        rt.RealTimeChroData.State = RealTimeChroState.PostRun; //or PreRun
                        break;
                    default:
                        rt.RealTimeChroData.State = RealTimeChroState.NoRun;
                        break;
                }

                // Only the acquiring state goes on to read the file; other states return with no
                // plot data.
                if (rt.RealTimeChroData.State != RealTimeChroState.Acquiring)
                    return rt;

                if (sample == null)
                {
                    ResetState();
                    return rt;
                }

                // A new file name restarts tracking, so points from the previous file are never
                // appended to the new plot.
                if (_currentRealtimeChroState.RawFileName != sample.RawFileNameFull)
                {
                    ResetState(sample.RawFileNameFull);
                }

                // Verify that the raw file exists
                if (_currentRealtimeChroState.RawFileName == null || !File.Exists(_currentRealtimeChroState.RawFileName))
                    return rt;

                // Read the chro data from the raw file
                var readChroResult = _rawfileChroDataReader.ReadChroDataFromRawFile(_currentRealtimeChroState.LastReadScan, sample.Id.ToString());

                // A null result, a file that stopped acquiring, or no new scans all clear the
                // state, including the file name. The next call then re-tracks the sample's file
                // from scan 1 and sends a full plot.
                if (readChroResult == null || !readChroResult.RawFileIsAcquiring || readChroResult.ChromatogramData == null)
                {
                    // Reset the current raw file state (try again with another raw file)
                    ResetState();

                    return rt;                  
                }


                // The reduced plot holds only the new scans, because the reader started one past
                // LastReadScan.
                var plotData = ToChroPlotDataAndReduce(readChroResult);
                // After the first read, the update carries only the added points plus the file's
                // last scan and expected run time; its ChroPlotData holds just the title and start
                // time.
                if (_currentRealtimeChroState.LastReadScan != null)
                {
                    rt.RTAddPoints = new RTAddPoints();
                    rt.RTAddPoints.AdditionalPoints = plotData.Points;
                    rt.RTAddPoints.LastReadScan = readChroResult.LastSpectrumScan;
                    rt.RTAddPoints.FileEndTime = readChroResult.ExpectedRunTime;
                    
                    rt.RealTimeChroData.ChroPlotData = new ChroPlotData
                    {
                        Title = plotData.Title,
                        FileStartTime = plotData.FileStartTime
                    };

                    // The stored maximum only grows: with 500 stored and a batch peaking at 300,
                    // the update reports 500 and the state is unchanged.
                    if (plotData.MaxIntensity > _currentRealtimeChroState.MaxIntensity)
                    {
                        _currentRealtimeChroState.MaxIntensity = plotData.MaxIntensity;
                        rt.RTAddPoints.MaxIntensity = plotData.MaxIntensity;
                    }
                    else
                    {
                        rt.RTAddPoints.MaxIntensity = _currentRealtimeChroState.MaxIntensity;
                    }
                }
                else
                {
                    // The first read of a file sends the whole plot and seeds the stored maximum
                    // from it.
                    _currentRealtimeChroState.MaxIntensity = plotData.MaxIntensity;

                    rt.RealTimeChroData.ChroPlotData = plotData;
                    rt.RealTimeChroData.LastReadScan = readChroResult.LastSpectrumScan;
                }
                
                // Advanced only after a successful read, so the next call resumes one past this
                // scan.
                _currentRealtimeChroState.LastReadScan = readChroResult.LastSpectrumScan;

                return rt;
            }
            catch (Exception)
            {
                
            }

            return null;
        }

        /// <summary>
        /// Builds plot data from one read: the title from the file name, the start and expected end
        /// times, and the maximum intensity of the unreduced data, which stays 0 when no
        /// intensities came back. Points come from PointReduction.MaxPerBin, pairing its Times and
        /// Intensities by index.
        /// </summary>
        private ChroPlotData ToChroPlotDataAndReduce(RawFileChroDataReadResult readChroResult)
        {
            var chroData = new ChroPlotData();
            chroData.Title = FormatHelper.FileNameFromFullPath(readChroResult.RawFileName);
            chroData.FileStartTime = readChroResult.StartTime;
            chroData.FileEndTime = readChroResult.ExpectedRunTime;
            if (readChroResult.ChromatogramData.IntensitiesArray.Length > 0)
            {
                chroData.MaxIntensity = readChroResult.ChromatogramData.IntensitiesArray.Max();
            }

            var reducedData = new ReducedChroPlotData();
            PointReduction.MaxPerBin(reducedData, readChroResult);

            var dataPoints = new List<ChroDataPoint>();
            for (var i = 0; i < reducedData.Intensities.Length; ++i)
            {
                dataPoints.Add(new ChroDataPoint(reducedData.Times[i], reducedData.Intensities[i]));
            }

            chroData.Points = dataPoints;
            chroData.SampleRateTimeBinMinutes = reducedData.SampleRateTimeBinMinutes;

            return chroData;
        }





        /// <summary>
        /// Shared monitor created once, together with the type.
        /// </summary>
        public static RealTimeChroMonitor Instance { get; } = new RealTimeChroMonitor();

    }
}
