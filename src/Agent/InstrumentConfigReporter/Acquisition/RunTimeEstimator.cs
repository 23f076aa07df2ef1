/*
 * Keeps a running estimate of how long the current acquisition queue still needs. It uses stored
 * median run times per instrument method and per-sample timings taken from run events. DataStart
 * events add a start record per sample, and DataComplete events close that record and append it to
 * the in-memory history under the sample's method key. Estimate walks every queued sample, adds up
 * expected minutes for waiting and running ones, and sets a confidence level. An empty queue is
 * treated as the end of the acquisition: the collected timings are written to the local store and
 * the per-acquisition state is cleared.
 */
using System;
using System.Data.SQLite;
using System.Collections.Generic;
using System.Linq;
using BrimerelFisher.Foundation.Acquisition;
using BrimerelFisher.Foundation.IO;
using Brimerel.ICSCommon.Adapt.Client;
using Agent.InstrumentConfigReporter.Logic;
using Agent.InstrumentConfigReporter.Util;
using Brimerel.Agent.PluginInterface;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Inst;
using Brimerel.Agent.Service.Model;

namespace Agent.InstrumentConfigReporter.Acquisition
{
    /// <summary>
    ///  Estimates the remaining acquisition run time from historical method run times
    /// </summary>
    public class RunTimeEstimator : IRunTimeEstimator
    {
        #region Private Fields
        private readonly MethodRunTimeLogic _localMethodRunTimeLogic;
        private readonly ILocalAgentDb _localAgentDb;
        private readonly IProgressNotifier _progressNotifier;
        private const string _estimatorEventSource = "RuntimeEstimator";
        /// <summary>
        /// Maps sample id to method name and hash for the current acquisition, so each method file
        /// is hashed once per sample; built lazily by GetSampleHash and reset to null on an empty
        /// queue.
        /// </summary>
        private Dictionary<string, SampleMethodHash> _sampleMethodHashes;
        /// <summary>
        /// One entry per DataStart event for the current acquisition; cleared only when an
        /// empty queue is seen.
        /// </summary>
        private readonly List<AcqQueueSampleMeasurement> _sampleRunTimeMeasurements = new List<AcqQueueSampleMeasurement>();
        private bool _historicalRunTimesLoaded;
        /// <summary>
        /// Set on the first non-empty estimate and kept until an empty queue, so elapsed time
        /// counts from that first estimate, not from any run event.
        /// </summary>
        private DateTime? _acquisitionStartDate { get; set; }
        /// <summary>
        /// Keyed by LocalMethodRunTime.FormatMethodKey of method name and hash; the whole
        /// dictionary is replaced on every successful reload.
        /// </summary>
        private Dictionary<string, LocalMethodRunTime> _historicalMethodRuntimes = new Dictionary<string, LocalMethodRunTime>();

        #endregion Private Properties

        #region Public Methods
        /// <summary>
        ///   Constructor
        /// </summary>
        /// <param name="localAgentDb">Local SqLite database</param>
        public RunTimeEstimator(ILocalAgentDb localAgentDb, IProgressNotifier progressNotifier)
        {
            _localAgentDb = localAgentDb;
            _progressNotifier = progressNotifier;
            _localMethodRunTimeLogic = new MethodRunTimeLogic(_localAgentDb);
            // Fetches stored history at construction; a failed fetch is only reported, leaving the
            // empty dictionary in place.
            InitHistoricalRuntimes();
        }

        /// <summary>
        /// Generate a runtime estimate based on Acquisition Queue status
        /// </summary>
        public UpdateRuntimeEstimate Estimate(AcqQueue acqQueue)
        {

            try
            {

                UpdateRuntimeEstimate ue = new UpdateRuntimeEstimate();

                // A null queue, a null sequence list or zero sequences all count as the end of an
                // acquisition.
                if (acqQueue?.Sequences == null || acqQueue.Sequences.Count == 0)  // empty queue, clear runtime estimate cache
                {
                    // Must run before the clears below, because it reads both the timing list and
                    // the method hash cache; it stores the timings locally and returns null on
                    // every path, so NewMethodRuntimeMeasurements stays null.
                    ue.NewMethodRuntimeMeasurements = ReportMeasurementsToIroncladService();
                    
                    _sampleRunTimeMeasurements.Clear();
                    _sampleMethodHashes = null;
                    _acquisitionStartDate = null;

                    return ue;
                }
                // Reloads history on every non-empty estimate; when the fetch succeeds this
                // replaces any entries RecordSampleRuntimeOnSampleComplete added in memory.
                InitHistoricalRuntimes();

                ue.RuntimeEstimate = CalcEstimate(acqQueue);
                return ue;
            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotifyError(_estimatorEventSource, ex, "error in RunTimeEstimator.Estimate", "Estimate");
                // Callers get null, not an empty estimate, when anything above throws.
                return null;
            }
        }

        private RuntimeEstimate CalcEstimate(AcqQueue acqQueue)
        {
            var queueSamplesList = acqQueue.AllSamples().ToList();
            // Starts as ConfidenceOff and stays so only if the remaining-duration pass throws, in
            // which case the message below gives the reason.
            RuntimeEstimate rtEst = new RuntimeEstimate {Confidence = RunTimeEstimateConfidence.ConfidenceOff};

            try
            {
                if (!_acquisitionStartDate.HasValue)
                {
                    _acquisitionStartDate = DateTime.UtcNow;
                }

                rtEst.AcquisitionStartedDate = _acquisitionStartDate.Value;
                // Elapsed minutes since the first estimate of this acquisition; for example 90
                // seconds gives 1.5.
                rtEst.MeasuredElaspedDuration = (DateTime.UtcNow - _acquisitionStartDate.Value).TotalMinutes;

                CalcRemainingExpectedDuration(queueSamplesList, rtEst);

            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotifyError("Acquisition", ex, null, "CalcEstimate");
                rtEst.ConfidenceMessage = "Error occurred while calculating runtime estimate. " + ex.Message;
            }
            return rtEst;

        }

        private void CalcRemainingExpectedDuration(List<AcqQueueSample> queueSamplesList, RuntimeEstimate rtEst)
        {
            double expectedRemainingDurationMinutes = 0;
            bool confidenceLow = false;

            foreach (var acqQueueSample in queueSamplesList)
            {
                // Hashes the method file the first time a sample id is seen; later calls reuse the
                // cached hash.
                var sampleHashKey = GetSampleHash(acqQueueSample.Id, acqQueueSample.InstMethodFileName, acqQueueSample.RawFileName);
                LocalMethodRunTime historicalMethodRuntime;
                // A miss leaves historicalMethodRuntime null, which falls back to the default
                // below and marks confidence low.
                _historicalMethodRuntimes.TryGetValue(LocalMethodRunTime.FormatMethodKey(sampleHashKey.InstMethodName, sampleHashKey.InstMethodHash), out historicalMethodRuntime);
                acqQueueSample.SampleRunTimeEstimate = new SampleRunTimeEstimate
                {
                    InstMethodName = sampleHashKey.InstMethodName,
                    InstMethodHash = sampleHashKey.InstMethodHash,
                    EstimatedRunTimeByHistory = historicalMethodRuntime?.MedianRuntime,
                };
                var sampleMeasurement = _sampleRunTimeMeasurements.FirstOrDefault(m => m.Id == acqQueueSample.Id);
                // Zero when no DataStart was recorded for this sample.
                acqQueueSample.SampleRunTimeEstimate.MeasuredRunTime = sampleMeasurement?.MeasuredOrCurrentRunTime() ?? 0;

                // Uses the stored median when present, else DefaultEstimateWhenNoHistory of 10
                // minutes.
                var methodRunTime = historicalMethodRuntime?.MedianRuntime ?? DefaultEstimateWhenNoHistory;

                // When the sample has run to within a minute of, or beyond, the expected time, the
                // estimate is pushed up so a running sample keeps at least one minute left. With
                // expected 10: measured 12 gives diff 2, expected 13, remaining 1; measured 9.5
                // gives diff 0.5, expected 11.5, remaining 2. Either case lowers confidence.
                if (methodRunTime - acqQueueSample.SampleRunTimeEstimate.MeasuredRunTime <= 1)
                {
                    confidenceLow = true;
                    if (methodRunTime - acqQueueSample.SampleRunTimeEstimate.MeasuredRunTime < 0)
                    {
                        var diff = acqQueueSample.SampleRunTimeEstimate.MeasuredRunTime - methodRunTime;
                        methodRunTime += (float)diff + 1;
                    }
                    else
                    {
                        var diff = methodRunTime - acqQueueSample.SampleRunTimeEstimate.MeasuredRunTime;
                        methodRunTime += (float)diff + 1;
                    }
                }

                // Only WAITING and RUNNING samples add time; samples with any other status add
                // nothing but can still lower confidence below.
                if (acqQueueSample.Status == AcqQueueSampleStatus.WAITING)
                {
                    expectedRemainingDurationMinutes += methodRunTime;
                }
                else if (acqQueueSample.Status == AcqQueueSampleStatus.RUNNING)
                {
                    // sample is running, subtract time elapsed from methodRunTimes
                    var remainingRunTime = methodRunTime - acqQueueSample.SampleRunTimeEstimate.MeasuredRunTime;
                    expectedRemainingDurationMinutes += remainingRunTime;
                    // With several RUNNING samples, the last one in queue order sets this time.
                    rtEst.ExpectedCurrentSampleFinish = DateTime.UtcNow.AddMinutes(remainingRunTime);
                }

                // if historical method does not exist, runtime cannot be improved
                if (historicalMethodRuntime == null || historicalMethodRuntime.runTimeMeasurements.Count < minMeasurementConfidenceCount)
                {
                    // With minMeasurementConfidenceCount of 1, this fires when there is no history
                    // or a history with zero measurements.
                    confidenceLow = true;
                }
            }
            rtEst.RemainingExpectedDuration = expectedRemainingDurationMinutes;
            // Good only if no sample hit either low-confidence condition; sequences with no
            // samples give zero minutes with Good confidence.
            rtEst.Confidence = confidenceLow ? RunTimeEstimateConfidence.ConfidenceLow : RunTimeEstimateConfidence.ConfidenceGood;
        }

        private SampleMethodHash GetSampleHash(string sampleAcqId, string instMethodFileName, string rawFileName)
        {
            if (_sampleMethodHashes == null)
            {
                _sampleMethodHashes = new Dictionary<string, SampleMethodHash>();
            }
            if (!_sampleMethodHashes.ContainsKey(sampleAcqId))
            {
                // The hash is taken when the id is first seen and kept for the acquisition, so a
                // method file changed mid-run keeps its first key for that sample.
                _sampleMethodHashes.Add(sampleAcqId, ConstructSampleMethodHash(instMethodFileName, rawFileName));
            }

            return _sampleMethodHashes[sampleAcqId];
        }

        private SampleMethodHash ConstructSampleMethodHash(string instMethodFileName, string rawFileName)
        {
            SampleMethodHash sampleMethodHash = new SampleMethodHash {InstMethodName = FormatHelper.FileNameFromFullPath(instMethodFileName)};
            var hash = HashCalculator.CalculateMd5FileHash(instMethodFileName);

            // include raw file name in hash if method is a Simulator method
            if (InstMethodAccess.IsMSSimulator(instMethodFileName))
            {
                // For simulator methods the raw file name is appended, giving each raw file its
                // own history key under the same method hash.
                hash += "_" + rawFileName;
            }
            sampleMethodHash.InstMethodHash = hash;
            return sampleMethodHash;
        }

        public void RecordSampleRuntimeOnSampleStart(RunEventEventArgs runEventArgs)
        {
            // Only DataStart events create a record; a repeated DataStart for the same sample adds
            // a second entry, and lookups elsewhere take the first one.
            if (runEventArgs.RunEvent.RunEvent != RunEvent.DataStart)
            {
                return;
            }
            try
            {
                var acqSampleId = runEventArgs.RunEvent.SampleId.ToString();
               var measurement = new AcqQueueSampleMeasurement
                {
                    Id = acqSampleId,
                    MeasuredStart = DateTime.Now
                };
                _sampleRunTimeMeasurements.Add(measurement);
            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotifyError(_estimatorEventSource, ex, "error in RecordSampleRuntimeOnSampleStart", "RecordSampleRuntimeOnSampleStart");
            }
        }

        public void RecordSampleRuntimeOnSampleComplete(RunEventEventArgs runEventArgs, AcquisitionServiceClient acquisitionClient)
        {
            if (runEventArgs.RunEvent.RunEvent != RunEvent.DataComplete)
            {
                return;
            }
            try
            {
                var acqSampleId = runEventArgs.RunEvent.SampleId.ToString();
                // Takes the first record for the sample id; none found means no DataStart was seen
                // since the last empty queue.
                var measurement = _sampleRunTimeMeasurements.FirstOrDefault(m => m.Id == acqSampleId);
                
                if (measurement == null)
                {
                    _progressNotifier.RaiseNotifyVerbose("VerboseRunTimeEstimate", "warning, unable to RecordSampleRuntimeOnSampleComplete. SampleId not found:. " + acqSampleId);
                    return;
                }

                measurement.MeasuredComplete = DateTime.Now;
                // Fetches the sample from the acquisition service for its method and raw file
                // names, which GetSampleHash needs when no estimate has hashed this id yet.
                var sample = acquisitionClient.GetSample(runEventArgs.RunEvent.SequenceId, runEventArgs.RunEvent.SampleId);

                var sampleHash = GetSampleHash(sample.Id.ToString(), sample.InstrumentMethodFileName, sample.RawFileName);

                if (sampleHash == null)
                {
                    _progressNotifier.RaiseNotifyVerbose("VerboseRunTimeEstimate", "warning, _sampleMethodHashes does not contain. acqSampleId : " + acqSampleId);
                    return;
                }
               // Stored only when the method key is new; an existing history gets just the
               // measurement.
               var methodHistory = new LocalMethodRunTime(sampleHash.InstMethodName, sampleHash.InstMethodHash)
                {
                    Id = 0,
                    runTimeMeasurements = new List<LocalMethodRunTimeMeasurement>()
                };

                // find/create method by key, add to _historicalMethodRuntimes

               var measuredRunTime = measurement.MeasuredRunTime();
               // A missing run time stops here without touching history.
               if (!measuredRunTime.HasValue)
               {
                   _progressNotifier.RaiseNotifyVerbose("VerboseRunTimeEstimate", "warning, measuredRunTime invalid for acqSampleId " + acqSampleId);
                   return;
               }
               var mrt = new LocalMethodRunTimeMeasurement
                {
                    MeasurementDate = DateTime.UtcNow,
                    MeasuredRunTime = measuredRunTime.Value
                };

                // Adds to the existing history or creates one, so the next estimate can use this
                // run.
                if (_historicalMethodRuntimes.ContainsKey(methodHistory.MethodKey))
                {
                    _historicalMethodRuntimes[methodHistory.MethodKey].runTimeMeasurements.Add(mrt);
                }
                else
                {
                    methodHistory.runTimeMeasurements.Add(mrt);
                    _historicalMethodRuntimes.Add(methodHistory.MethodKey, methodHistory);
                }
            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotifyError(_estimatorEventSource, ex, "error in RecordSampleRuntimeOnSampleComplete", "RecordSampleRuntimeOnSampleComplete");
            }
        }

        private List<AddMethodRuntimeMeasurement> ReportMeasurementsToIroncladService()
        {
            // No timings means nothing to store.
            if (_sampleRunTimeMeasurements.Count == 0)
            {
                return null;
            }

            List<AddMethodRuntimeMeasurement> newMeasurements = new List<AddMethodRuntimeMeasurement>();

            foreach (var sampleRunTimeMeasurement in _sampleRunTimeMeasurements)
            {
                var measuredRunTime = sampleRunTimeMeasurement.MeasuredRunTime();
                if (!measuredRunTime.HasValue)
                {
                    _progressNotifier.RaiseNotifyVerbose("VerboseRunTimeEstimate", "Warning, SampleEstRuntime measurement was not recorded for sampleid:" + sampleRunTimeMeasurement.Id);
                    continue;
                }

                // Timings whose sample never passed through GetSampleHash have no method key and
                // are skipped with a verbose note.
                if (!_sampleMethodHashes.TryGetValue(sampleRunTimeMeasurement.Id, out var sampleMethodHash))
                {
                    _progressNotifier.RaiseNotifyVerbose("VerboseRunTimeEstimate", "Warning, AcqQueueSampleEstimate not found, unable to record measurement for sampleid:" + sampleRunTimeMeasurement.Id);
                    continue;
                }
                var newMeasurement = new AddMethodRuntimeMeasurement
                {
                    MeasuredRunTime = measuredRunTime.Value,
                    MethodName = sampleMethodHash.InstMethodName,
                    MethodHash = sampleMethodHash.InstMethodHash
                };
                newMeasurements.Add(newMeasurement);
            }
            _progressNotifier.RaiseNotifyVerbose("VerboseRunTimeEstimate", $"Acquisition complete, reporting {newMeasurements.Count} measurements");
            if (newMeasurements.Count > 0)
            {
                // Writes to the local store through MethodRunTimeLogic; nothing is written when
                // every timing was skipped.
                _localMethodRunTimeLogic.AddMeasurements(newMeasurements);
            }

            return null;
        }

        private void InitHistoricalRuntimes()
        {
            // Uses the device id from the current token; with no token, null is passed.
            var historicalMethodRuntimesFetch = _localMethodRunTimeLogic.GetByDeviceId(IcAgentSettings.Instance.Token?.DeviceId);
            if (!historicalMethodRuntimesFetch.IsSuccess)
            {
                _progressNotifier.RaiseNotifyError(_estimatorEventSource, null, "Unable to fetch historical method runtimes from api. " + historicalMethodRuntimesFetch.Error, "InitHistoricalRuntimes");
            }
            else
            {
                // Duplicate method keys in the result make ToDictionary throw.
                _historicalMethodRuntimes = historicalMethodRuntimesFetch.Result.ToDictionary(m => m.MethodKey, m => m);
                _historicalRunTimesLoaded = true;
            }
            _progressNotifier.RaiseNotifyVerbose("VerboseRunTimeEstimate", $"Fetched Historical Runtimes, count:{historicalMethodRuntimesFetch?.Result?.Count}");

        }
        #endregion Public Methods

        /// <summary>
        /// Minutes assumed for a method with no stored history.
        /// </summary>
        private const float DefaultEstimateWhenNoHistory = 10f;
        private const int minMeasurementConfidenceCount = 1;
    }
}
