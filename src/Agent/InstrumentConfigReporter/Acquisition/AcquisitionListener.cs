using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Agent.InstrumentConfigReporter.PluginLogic;
using Newtonsoft.Json;
using Brimerel.Agent.InstrumentPlugin;
using Brimerel.Agent.PluginInterface;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.InstrumentConfigReporter;
using Brimerel.Agent.Service.Contracts.Logic;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Basic;
using Brimerel.ICSCommon.Model.Inst;
using BrimerelFisher.Foundation.Acquisition;
using BrimerelFisher.Foundation.Configuration;
using BrimerelFisher.Foundation.Data;

namespace Agent.InstrumentConfigReporter.Acquisition
{
    public class AcquisitionListener : IAcquisitionListener, IAcquistionEventSource
    {
        /// <summary>
        /// Raised synchronously by CheckServerConnection after _acquisitionServiceConnected is set
        /// to true, so subscribers already see the connected state.
        /// </summary>
        public event EventHandler OnConnectOfSeverConnection;
        /// <summary>
        /// Raised through BeginInvoke, so handlers run on a pool thread; EndAsyncEvent collects
        /// their result and reports their exceptions.
        /// </summary>
        public event EventHandler<AcquisitionSample> SampleStart;
        public event EventHandler SampleComplete;

        /// <summary>
        /// Per-instance record of queued, started and terminated sequence ids;
        /// RecordSequenceDeleteEvent compares it with the current queue to find sequences that
        /// disappeared without starting.
        /// </summary>
        private readonly DetectTerminatedSequence DetectTerminated = new DetectTerminatedSequence();
        /// <summary>
        /// Stays null until InitializeAsync assigns it; almost every member dereferences it without
        /// a check.
        /// </summary>
        private AcquisitionServiceClient _acquisitionClient;
        private readonly ILocalAgentDb _localAgentDb;
        private readonly IInstrumentStatusTimer _instrumentStatusTimer;
        private readonly IProgressNotifier _progressNotifier;
        private readonly IRunTimeEstimator _runTimeEstimator;
        /// <summary>
        /// This list is static, so every listener instance in the process shares it. Entries are
        /// keyed by the sequence id string, and the SingleOrDefault lookups expect at most one
        /// entry per id. The sequence tasks and the run event handler use it from different
        /// threads, so every lookup and change locks it.
        /// </summary>
        private static readonly List<AddSequenceActivityEventDetail> _previoulySeenSequences = new List<AddSequenceActivityEventDetail>();
        /// <summary>
        /// Sample id of the last recorded run-event error; RecordInstrumentErrorEvent uses it to
        /// record only the first error per sample.
        /// </summary>
        private Guid _existingSampleId;
        /// <summary>
        /// Set once the connection handlers are attached and never cleared, so later
        /// InitializeAsync calls skip that block.
        /// </summary>
        private bool _isServerConnectionEventSubscribed;
        /// <summary>
        /// Stays false while no token exists, which lets a later InitializeAsync call attach the
        /// run handlers once a token appears.
        /// </summary>
        private bool _isAcquisitionEventSubscribed;
        private bool _acquisitionServiceConnected;

        public AcquisitionListener(ILocalAgentDb localAgentDb, IInstrumentStatusTimer instrumentStatusTimer, ICMConfigurationManager cmConfigurationManager, IProgressNotifier progressNotifier, IRunTimeEstimator runTimeEstimator)
        {
            _localAgentDb = localAgentDb;
            _instrumentStatusTimer = instrumentStatusTimer;
            _progressNotifier = progressNotifier;
            _runTimeEstimator = runTimeEstimator;
        }

        /// <summary>
        /// async void, so callers cannot await or observe completion; exceptions from
        /// StartListening are caught inside the task and reported. The client is fetched only on
        /// the first call, and later calls reuse it.
        /// </summary>
        public async void InitializeAsync()
        {
            if (_acquisitionClient == null)
            {
                _acquisitionClient = AcquisitionServiceClient.GetInstance();
            }

            // LongRunning keeps the connection polling, which can sleep for about 17 seconds, off
            // the regular pool threads.
            await Task.Factory.StartNew(() =>
            {
                try
                {
                    StartListening();
                }
                catch (Exception ex)
                {
                    _progressNotifier.RaiseNotifyError("Acquisition", ex, "InitializeAsync", "InitializeAsync");
                }
            }, TaskCreationOptions.LongRunning);
        }

        private void StartListening()
        {
            // only add the event handlers once
            if (!_isServerConnectionEventSubscribed)
            {
                // Removing before adding guarantees that a handler is never attached twice to the
                // client.
                _acquisitionClient.ServerConnection -= OnServerConnection;
                _acquisitionClient.ServerConnection += OnServerConnection;
                _acquisitionClient.ServiceStateChanged -= OnServiceStateChanged;
                _acquisitionClient.ServiceStateChanged += OnServiceStateChanged;

                _isServerConnectionEventSubscribed = true;
            }

            if (ICAgentSettingsInstance.HasToken() && !_isAcquisitionEventSubscribed)
            {
                _acquisitionClient.RunEventNotify -= OnRunEventNotify;
                _acquisitionClient.RunEventNotify += OnRunEventNotify;
                _acquisitionClient.RunStateChanged -= OnRunStateChanged;
                _acquisitionClient.RunStateChanged += OnRunStateChanged;
                _acquisitionClient.Paused -= OnIsPaused;
                _acquisitionClient.Paused += OnIsPaused;
                _acquisitionClient.Resumed -= OnIsResumed;
                _acquisitionClient.Resumed += OnIsResumed;
                _acquisitionClient.SequenceListChanged -= OnSequenceListChanged;
                _acquisitionClient.SequenceListChanged += OnSequenceListChanged;
                _acquisitionClient.SequenceChanged -= OnSequenceChanged;
                _acquisitionClient.SequenceChanged += OnSequenceChanged;
                _acquisitionClient.DeviceStatusChanged -= OnDeviceStatusChanged;
                _acquisitionClient.DeviceStatusChanged += OnDeviceStatusChanged;
                // Checks the head of the current queue at subscription time, so Pause, Resume and
                // Stop are already blocked if an AcquireX sequence is queued or running when the
                // agent starts.
                IsRunningAcquireX = IsAcquireXExperiment(Guid.Empty);
                _isAcquisitionEventSubscribed = true;
            }

            // Polls every 700 ms. The check at tryIndex 25 gives up after 24 sleeps, about 16.8
            // seconds, reports Disconnected and returns without the SampleStart check.
            var tryIndex = 1;
            var dtNow = DateTime.Now;

            while (!_acquisitionClient.IsConnected)
            {
                // Logs try 1 and then every try from 11 on; tries 2 to 10 stay silent to limit log
                // noise.
                if (tryIndex == 1 || tryIndex > 10)
                {
                    _progressNotifier.RaiseNotifyVerbose("VerboseAcquisition", "Connecting to acquisition service, try " + tryIndex);
                }

                if (tryIndex >= 25)
                {
                    var tsNow = DateTime.Now - dtNow;
                    _progressNotifier.RaiseNotify("Acquisition", string.Format("Unable to connect to Acquisition service after {0} tries over {1:##,###.#} minutes", tryIndex, tsNow.TotalMinutes), ProgressNotifyColor.Warning);
                    _progressNotifier.RaiseNotifyConnectionStatusEvent(ConnectionType.Acquisition, ConnectionStatus.Disconnected);
                    return;
                }

                tryIndex++;
                Thread.Sleep(700);
            }

            if (_acquisitionClient.IsConnected)
            {
                _progressNotifier.RaiseNotify("Acquisition",
                    "_acquisitionClient.IsConnected: " + (_acquisitionClient?.IsConnected ?? false), ProgressNotifyColor.Healthy);
               _progressNotifier.RaiseNotifyConnectionStatusEvent(ConnectionType.Acquisition, ConnectionStatus.Connected);
            }

            // Runs only after a successful connection, so a sample that was already acquiring
            // before the agent started still produces SampleStart.
            TryRaiseSampleStartEvent();
        }

        private void TryRaiseSampleStartEvent() //used for raising sample*start* event when IcSoftwareAgent starts up and overwritten when already running sample has a completed data event
        {
            // The run state names the current sequence and sample; SampleStart fires only if that
            // sample is still in Acquiring status, so a finished or idle run raises nothing.
            RunStateInfo runState = _acquisitionClient.GetRunStateInfo();
            if (runState != null)
            {
                AcquisitionSample sample = _acquisitionClient.GetSample(runState.SequenceId, runState.SampleId);
                if (sample != null && sample.Status == SampleStatus.Acquiring)
                {
                    SampleStart?.BeginInvoke(this, sample, EndAsyncEvent, null);
                }
            }
        }

        /// <summary>
        /// Callback for every BeginInvoke in this class. It casts to the remoting AsyncResult to
        /// get the original delegate and tries both delegate types, and only the matching one calls
        /// EndInvoke. EndInvoke rethrows any exception a handler threw, which is then reported
        /// instead of being lost.
        /// </summary>
        private void EndAsyncEvent(IAsyncResult iar)
        {
            var ar = iar as System.Runtime.Remoting.Messaging.AsyncResult;

            try
            {
                (ar.AsyncDelegate as EventHandler)?.EndInvoke(iar);
                (ar.AsyncDelegate as EventHandler<AcquisitionSample>)?.EndInvoke(iar);
            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotifyError("Acquisition", ex, null, "EndAsyncEvent");
            }
        }

        private void OnDeviceStatusChanged(object sender, DeviceStatusEventArgs e)
        {
            // No use case to handle progress of priming/flushing
        }

        /// <summary>
        /// Runs on a pool task because RecordSequenceQueuedEvent can sleep up to six seconds per
        /// sequence while retrying lookups.
        /// </summary>
        private void OnSequenceListChanged(object sender, InstrumentEventArgs e)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    _progressNotifier.RaiseNotifyVerbose("VerboseAcquisition", "SequenceListChanged (sequence submitted or last sequence finished)");
                    // Terminated sequences are reported before newly queued ones are added as
                    // Pending; an empty queue then clears both the tracker and the shared list.
                    RecordSequenceDeleteEvent();
                    RecordSequenceQueuedEvent();
                }
                catch (Exception ex)
                {
                    _progressNotifier.RaiseNotifyError("Acquisition", ex, null, "OnSequenceListChanged");
                }
            });
        }

        /// <summary>
        /// The event carries only the sequence id, so RecordSampleDeleteEvent recounts the whole
        /// sequence rather than handling the single removed sample.
        /// </summary>
        private void OnSequenceChanged(object sender, SequenceEventArgs e)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    //here we know only the sequenceId
                    RecordSampleDeleteEvent(e.SequenceId);
                    _progressNotifier.RaiseNotifyVerbose("VerboseAcquisition", "SequenceChanged (sample deleted)");
                }
                catch (Exception ex)
                {
                    _progressNotifier.RaiseNotifyError("Acquisition", ex, null, "OnSequenceChanged");
                }
            });
        }

        /// <summary>
        /// Pause and resume are only logged, on a pool task like the other sequence handlers.
        /// </summary>
        private void OnIsPaused(object sender, InstrumentEventArgs e)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    _progressNotifier.RaiseNotifyVerbose("VerboseAcquisition", "Paused");
                }
                catch (Exception ex)
                {
                    _progressNotifier.RaiseNotifyError("Acquisition", ex, null, "OnIsPaused");
                }
            });
        }

        private void OnIsResumed(object sender, InstrumentEventArgs e)
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    _progressNotifier.RaiseNotifyVerbose("VerboseAcquisition", "Resumed");
                }
                catch (Exception ex)
                {
                    _progressNotifier.RaiseNotifyError("Acquisition", ex, null, "OnIsResumed");
                }
            });
        }

        /// <summary>
        /// Unlike the sequence handlers, this runs on the event thread, so lookup retries in
        /// RecordSequenceActivityEvents delay it by up to six seconds.
        /// </summary>
        private void OnRunEventNotify(object sender, RunEventEventArgs e)
        {
            try
            {
                if (e.RunEvent.RunEvent == RunEvent.SequenceStart)
                {
                    // Marking the sequence as started keeps RecordSequenceDeleteEvent from
                    // reporting it as terminated when it later leaves the queue.
                    DetectTerminated.AddSequenceStarted(e.RunEvent.SequenceId.ToString());
                    IsRunningAcquireX = IsAcquireXExperiment(e.RunEvent.SequenceId);
                }
                if(e.RunEvent.RunEvent == RunEvent.SequenceComplete)
                {
                    // Cleared on completion so Pause, Resume and Stop reach the client again.
                    IsRunningAcquireX = false;
                }
                if (e.RunEvent.RunEvent == RunEvent.DataStart)
                {
                    TryRaiseSampleStartEvent();
                }
                if (e.RunEvent.RunEvent == RunEvent.DataComplete)
                {
                    SampleComplete?.BeginInvoke(this, EventArgs.Empty, EndAsyncEvent, null);
                }

                _progressNotifier.RaiseNotifyVerbose("VerboseAcquisition", string.Format("RunEvent: {0}", e.RunEvent.RunEvent));

                // event types are 0x0 Sequence Start; 0x1 Sequence Complete; 0x2 Sequence Paused; 0x3 Data Start; 0x4 Data Complete; 0x5 Barcode Scanned; 0x06 Sequence Resumed; 0x07 Subsequence Completed; 0x08 Sample Queued; 0x09 Sample Unqueued; 0x0A Sample Position Added; 0x0B Sample Position Removed
                if (e.RunEvent.RunEvent == RunEvent.SequenceStart ||
                    e.RunEvent.RunEvent == RunEvent.SequenceComplete ||
                    e.RunEvent.RunEvent == RunEvent.DataComplete)
                {
                    // Passing false selects the run-event branch in RecordSequenceActivityEvents;
                    // a DataComplete there produces an event only when a sample is Convoluting.
                    RecordSequenceActivityEvents(e.RunEvent.SequenceId, e.RunEvent.RunEvent, false);
                }

                // These steps receive every run event and filter internally; the error step skips
                // DataComplete, and the upload step acts only on DataComplete.
                RecordInstrumentErrorEvent(e);
                EnQueueUploadAcquiredRawFile(e);
                _runTimeEstimator.RecordSampleRuntimeOnSampleStart(e);
                _runTimeEstimator.RecordSampleRuntimeOnSampleComplete(e, _acquisitionClient);
            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotifyError("Acquisition", ex, null, "OnRunEventNotify");
            }
        }

        /// <summary>
        /// Every run-state change updates the status timer, then records error states and safety
        /// stops.
        /// </summary>
        private void OnRunStateChanged(object sender, RunStateEventArgs e)
        {
            try
            {
                bool isRunning = IsRunstateActive(e.RunState.RunState);
                _instrumentStatusTimer.Change(instrumentIsRunning: isRunning);

                RecordInstrumentStateError(e);
                // RecordAbort runs after the error check, and its flag is read by the next
                // DataComplete in EnQueueUploadAcquiredRawFile.
                RecordAbort(e);
            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotifyError("Acquisition", ex, null, "OnRunStateChanged");
            }
        }

        /// <summary>
        /// Compares the numeric enum value, so a state with value 7 counts as running and 6 does
        /// not; reordering the RunState enum would change which states count.
        /// </summary>
        public bool IsRunstateActive(RunState runState)
        {
            return (int)runState > 6;
        }

        private void OnServerConnection(object sender, ServerConnectionEventArgs e)
        {
            CheckServerConnection(e.ConnectionType);
        }

        private void OnServiceStateChanged(object sender, ServiceStateEventArgs e)
        {
        }

        /// <summary>
        /// Any connection type other than Connected is treated as a disconnect. On connect the
        /// status timer fires at once; on disconnect it is stopped.
        /// </summary>
        private void CheckServerConnection(ServerConnectionType connectionType)
        {
            try
            {
                if (connectionType == ServerConnectionType.Connected)
                {
                    _progressNotifier.RaiseNotifyConnectionStatusEvent(ConnectionType.Acquisition, ConnectionStatus.Connected);
                    _progressNotifier.RaiseNotify("Acquisition", "Acquisition Service "+connectionType);
                    _instrumentStatusTimer.TriggerNow();
                    _acquisitionServiceConnected = true;
                    OnConnectOfSeverConnection?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    _progressNotifier.RaiseNotifyConnectionStatusEvent(ConnectionType.Acquisition, ConnectionStatus.Disconnected);
                    _progressNotifier.RaiseNotify("Acquisition", "Acquisition Service " + connectionType);
                    _progressNotifier.RaiseNotifyAcquisitionStatusEvent(new IsAcquisitionServiceConnected() { IsConnected = false });
                    _instrumentStatusTimer.Stop();
                    _acquisitionServiceConnected = false;
                }
            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotifyError("Acquisition", ex, null, "CheckServerConnection");
            }
        }

        /// <summary>
        /// The setter lets callers overwrite the flag, but the next connection event sets it again.
        /// </summary>
        public bool AcquisitionServiceConnected
        {
            get { return _acquisitionServiceConnected; }
            set { _acquisitionServiceConnected = value; }
        }

        public List<LocalInstrumentConfiguration> QueryConfiguredInstruments()
        {
            List<LocalInstrumentConfiguration> retVal = new List<LocalInstrumentConfiguration>();
            // Retries an empty or null device list up to six times, three seconds apart, for at
            // most about 18 seconds and seven calls in total.
            DeviceStatusInfo[] instList = _acquisitionClient.GetDeviceStatus();

            // The implementation of Foundation SDK due to the code latency reads from cache memory if the
            // device connections are not established. While reading from the memory, some of the device info
            // will be missed causing failure of SII, issuing the following loop to establish the connections.
            for (int retryCount = 0; (instList == null || instList.Length == 0) && retryCount < 6; retryCount++)
            {
                _progressNotifier.RaiseNotify("Acquisition", string.Concat("No devices configured trying for the ", (retryCount + 1).ToOrdinal(), " time"), ProgressNotifyColor.Warning);
                Thread.Sleep(3000);
                instList = _acquisitionClient.GetDeviceStatus();
            }

            // A list still null after the retries is treated as empty, which gives an empty
            // result.
            foreach (var inst in instList ?? new DeviceStatusInfo[0])
            {
                // if device name is same and instrument type is diff, then use "instType" in "Service" entries of XML as instrument type
                string instType = inst.DeviceType.ToString();
                // Runs before the key is built, so a device named SiiXcalibur gets the key and
                // type for LC instead of its own device type.
                SetInstrumentTypeForSii(inst.Name, ref instType);

                LocalInstrumentConfiguration config = new LocalInstrumentConfiguration()
                {
                    InstKey = LocalInstrumentConfiguration.FormatKey(instType, inst.Name),
                    Id = inst.Name,
                    InstrumentType = instType,
                    InstrumentTypeDisplay = FriendlyDisplay.InstrumentTypeDisplay(inst.DeviceType),
                    InstrumentNameDisplay = string.IsNullOrWhiteSpace(FriendlyDisplay.GetInstrumentDescriptionDisplay(inst.Description)) ? "-" : FriendlyDisplay.GetInstrumentDescriptionDisplay(inst.Description)
                };

                // Item1 holds the plugin's metadata, and Item2 holds the reason used when Item1 is
                // null; in that case the version, serial and model fields stay unset.
                Tuple<InstrumentSystemInfo, string> systemInfo = PluginLoader.Instance.RequestInstrumentSystemInfo(inst.Name, instType);
                if (systemInfo.Item1 != null)
                {
                    InstrumentSystemInfo sys = systemInfo.Item1;
                    config.FirmwareVersion = sys.FirmwareVersion;
                    config.DriverVersion = sys.DriverVersion;
                    config.SerialNumber = string.IsNullOrWhiteSpace(sys.SerialNumber) ? "" : sys.SerialNumber;
                    config.ModelId = sys.ModelId;
                    config.ModelName = sys.ModelName;
                    config.Type = sys.Type;
                    config.Description = sys.Description;
                    config.SIIModule = sys.Module;
                }
                else
                {
                    _progressNotifier.RaiseNotify("Acquisition", "Unable to get metadata from instrument plugin. Reason: " + systemInfo.Item2);
                }

                // An instrument counts as editable only when no serial number was filled in,
                // including when the plugin gave no metadata.
                config.IsEditable = string.IsNullOrWhiteSpace(config.SerialNumber);
                retVal.Add(config);
            }
            return retVal;
        }

        /// <summary>
        /// Method to set instrument for SII in case of having same names for different device instruments in version XML
        /// Set instrument type as "LC"
        /// </summary>
        /// <param name="instName">Instrument name</param>
        /// <param name="instType">Instrument type</param>
        private void SetInstrumentTypeForSii(string instName, ref string instType)
        {
            // The match ignores case, so any casing of the name matches; every other name keeps
            // its device type.
            if (instName.Equals("SiiXcalibur", StringComparison.InvariantCultureIgnoreCase))
            {
                // if device name is same and instrument type is diff, then use "instType" in "Service" entries of XML as instrument type
                instType = "LC";
            }
        }

        /// <summary>
        /// DataComplete events are never recorded as errors here. An event counts as an error when
        /// the run event's error flag is set or when its instrument message reports an instrument
        /// error.
        /// </summary>
        private void RecordInstrumentErrorEvent(RunEventEventArgs e)
        {
            if (e.RunEvent != null && e.RunEvent.RunEvent != RunEvent.DataComplete)
            {
                // determine instrument error by checking for either runevent error flag or instrument message error flag
                if (_existingSampleId.ToString() != e.RunEvent.SampleId.ToString())
                {
                    if (e.RunEvent.IsError || (e.RunEvent.InstrumentMessage != null && e.RunEvent.InstrumentMessage.IsInstrumentError))
                    {
                        // Stored before the event is built, so further errors for the same sample
                        // are dropped. Only errors update it: after errors on sample A, then B,
                        // then A again, the third one is recorded.
                        _existingSampleId = e.RunEvent.SampleId;
                        AcquisitionSample sample = _acquisitionClient.GetSample(e.RunEvent.SequenceId, e.RunEvent.SampleId);
                        var sequence = _acquisitionClient.GetSequence(e.RunEvent.SequenceId);
                        // Without an instrument message, the error text stays null, and only the
                        // failed devices and run event name describe the failure.
                        string errorMessage = e.RunEvent.InstrumentMessage == null ? null : string.Format("InstrumentMessage:{0}, ErrorCode:{1}", e.RunEvent.InstrumentMessage.Message, e.RunEvent.InstrumentMessage.ErrorCode);
                        var instrumentEvent = new AddInstrumentEvent()
                        {
                            EventCategory = EventCategory.Error, //2
                            EventTimestamp = UnixTimeUtil.UnixTimeNow(),
                            EventValue = e.RunEvent.SequenceId.ToString(),
                            Operator = ICAgentSettingsInstance.ActiveTfcUsername,
                            DetailError = new DetailErrorEvent()
                            {
                                ErrorType = "RunEventError",
                                InstrumentName = e.InstrumentName,
                                FailedDevices = e.RunEvent.FailedDeviceNames,
                                RunEvent = e.RunEvent.RunEvent.ToString(),
                                Error = errorMessage,
                                ErrorTimestamp = UnixTimeUtil.UnixTimeNow(),
                                SequenceId = sequence?.Id.ToString(),
                                SequenceName = sequence?.Name,
                                SampleName = sample?.RawFileName
                            }
                        };
                        _progressNotifier.RaiseNotify("Acquisition", string.Format("Instrument Error Event. {0}",instrumentEvent.DetailError.ToSummary()), ProgressNotifyColor.Critical);
                        // Without a database, the error is only shown through the notifier.
                        if (_localAgentDb != null)
                        {
                            _localAgentDb.BufferedMessageDal.InsertMessage(instrumentEvent);
                            _localAgentDb.SynchronizeManager.TrySynchronize();
                        }
                    }
                }
            }
        }

        private void RecordInstrumentStateError(RunStateEventArgs e)
        {
            // Only ErrorPaused and ErrorResumed states are recorded; every other state returns
            // without effect.
            if (e.RunState.RunState == RunState.ErrorPaused || e.RunState.RunState == RunState.ErrorResumed)
            {
                string sampleFileName = null;
                AcquisitionSequence sequence = null;

                // Without a sequence id, the sample name and sequence fields stay null, and the
                // event still records the state and instrument.
                if (e.RunState.SequenceId != Guid.Empty)
                {
                    sampleFileName = _acquisitionClient.GetSample(e.RunState.SequenceId, e.RunState.SampleId)?.RawFileName;
                    sequence = _acquisitionClient.GetSequence(e.RunState.SequenceId);
                }

                var instrumentEvent = new AddInstrumentEvent()
                {
                    EventCategory = EventCategory.Error, //2
                    EventTimestamp = UnixTimeUtil.UnixTimeNow(),
                    EventValue = e.RunState.SequenceId.ToString(),
                    Operator = ICAgentSettingsInstance.ActiveTfcUsername,
                    DetailError = new DetailErrorEvent()
                    {
                        ErrorType = "StateError",
                        Error = e.RunState.RunState.ToString(),
                        InstrumentName = e.InstrumentName,
                        RunState = e.RunState.ToString(),
                        SampleName = sampleFileName,
                        ErrorTimestamp = UnixTimeUtil.UnixTimeNow(),
                        SequenceId = sequence?.Id.ToString(),
                        SequenceName = sequence?.Name
                    }
                };
                _progressNotifier.RaiseNotify("Acquisition", string.Format("Instrument Error State. {0}", instrumentEvent.DetailError.ToSummary()), ProgressNotifyColor.Critical);
                // The message is buffered, then a sync is attempted right away so the error is
                // sent without waiting.
                _localAgentDb.BufferedMessageDal.InsertMessage(instrumentEvent);
                _localAgentDb.SynchronizeManager.TrySynchronize();
            }
        }

        /// <summary>
        /// Set by a detector safety stop and cleared in the finally block of the next DataComplete
        /// handling, so it affects only one sample.
        /// </summary>
        private bool AbortReceived;

        private void RecordAbort(RunStateEventArgs runStateEventArgs)
        {
            if (runStateEventArgs.RunState.RunState != RunState.DetectorSafetyStopping)
            {
                return;
            }

            AbortReceived = true;
            _progressNotifier.RaiseNotify("Acquisition", "Sample Acquisition Stopped.", ProgressNotifyColor.Critical);
        }

        /// <summary>
        /// The early return for other events is outside the try, so only DataComplete events reset
        /// AbortReceived. The returns inside the try still reach the finally and clear it.
        /// </summary>
        private void EnQueueUploadAcquiredRawFile(RunEventEventArgs args)
        {
            if (args.RunEvent.RunEvent != RunEvent.DataComplete)
            {
                return;
            }

            try
            {
                if (!ICAgentSettingsInstance.IsFoundationInstalled)
                {
                    return;
                }
                if (!ICAgentSettingsInstance.UserSettings.AutoUploadRawfiles)
                {
                    return;
                }

                // When both flags are set, the second assignment wins and the message names
                // Xcalibur.
                if ( ( RealTimeChroMonitor.Instance.IsTraceFinder4_1Installed || RealTimeChroMonitor.Instance.IsXCalibur4_0OrOlderVersionInstalled ) )
                {
                    string versionName = RealTimeChroMonitor.Instance.IsTraceFinder4_1Installed ? "TraceFinder 4.1" : null;
                    versionName = RealTimeChroMonitor.Instance.IsXCalibur4_0OrOlderVersionInstalled ? "Xcalibur 4.0" : versionName;
                    _progressNotifier.RaiseNotify("Acquisition", "Uploading raw files is not supported with the installed versions of Instrument Control software (" + versionName + ")", ProgressNotifyColor.Critical);
                    return;
                }

                string seqName = _acquisitionClient.GetSequence(args.RunEvent.SequenceId).Name;
                AcquisitionSample sample = _acquisitionClient.GetSample(args.RunEvent.SequenceId, args.RunEvent.SampleId);

                // A safety stop seen since the last DataComplete skips reading the raw file for
                // this sample.
                if (AbortReceived)
                {
                    _progressNotifier.RaiseNotify("Acquisition", "Not uploading rawfile " + sample.RawFileName + " because: sample acquisition stopped", ProgressNotifyColor.Critical);
                }
                else
                {
                    // Reads metadata from the full raw file path; a DoNotUpload result is reported
                    // with its reason.
                    RawFileMetaDataResult acquiredMetaData = RawFileAccess.ReadRawFileMetadata(sample.RawFileNameFull, true);
                    if (acquiredMetaData.DoNotUpload)
                    {
                        _progressNotifier.RaiseNotify("Acquisition", "Not uploading rawfile " + sample.RawFileName + " because: " + acquiredMetaData.DoNotUploadReason, ProgressNotifyColor.Critical);
                    }
                    else
                    {
                        // leaving this here in case SDMS team wants metadata in dictionary format                        
                        Dictionary<string, object> acquiredMetaDataDictionary = acquiredMetaData.ToDictionary();
                    }
                }
            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotifyError("Acquisition", ex, null, "EnQueueUploadAcquiredRawFile");
            }
            finally
            {
                AbortReceived = false;
            }
        }

        /// <summary>
        /// Returns a new list, but its items are the same objects as in the shared list, so later
        /// status updates show through them.
        /// </summary>
        public List<AddSequenceActivityEventDetail> GetPendingOrActiveSequenceList()
        {
            lock (_previoulySeenSequences)
            {
                return _previoulySeenSequences
                    .Where(s => s.AddSequenceEventType != AddSequenceEventType.Terminated && s.AddSequenceEventType != AddSequenceEventType.Completed).ToList();
            }
        }

        public List<AddSequenceActivityEventDetail> GetCompletedSequenceList()
        {
            lock (_previoulySeenSequences)
            {
                return _previoulySeenSequences.Where(s => s.AddSequenceEventType == AddSequenceEventType.Completed)
                    .ToList();
            }
        }

        /// <summary>
        /// Maps the trigger to a status: a queued call gives Pending, SequenceStart gives Started,
        /// DataComplete gives Aborted, and SequenceComplete gives Completed. It then updates the
        /// shared list, buffers the event and usually syncs.
        /// </summary>
        private void RecordSequenceActivityEvents(Guid sequenceId, RunEvent? runEventType, bool isSequenceQueuedEvent)
        {
            var sequence = _acquisitionClient.GetSequence(sequenceId);
            if (sequence == null)
            {
                // Two more lookups three seconds apart, up to six seconds, allow for a sequence
                // the service has not published yet.
                for (int retryCnt = 0; retryCnt < 2; retryCnt++)
                {
                    Thread.Sleep(3000);
                    sequence = _acquisitionClient.GetSequence(sequenceId);
                    if (sequence != null)
                    {
                        break;
                    }
                }

                if (sequence == null)
                {
                    _progressNotifier.RaiseNotify("Acquisition", "Unable to record sequence start/stop event, sequence is null", ProgressNotifyColor.Warning);
                    return;
                }
            }

            ICAgentInstSettings instSettings = _localAgentDb.InstSettingsDal.Get();
            var instrumentEvent = new AddInstrumentEvent()
            {
                EventCategory = EventCategory.Sequence,
                EventTimestamp = UnixTimeUtil.UnixTimeNow(),
                EventValue = sequence.Id.ToString(),
                Operator = ICAgentSettingsInstance.ActiveTfcUsername
            };

            // Counts are taken from one snapshot of the samples; for example, 10 samples with 4
            // Completed give total 10 and completed 4.
            var sampleCountTotal = sequence.AcquisitionSamples.Count;
            var sampleCountCompleted = sequence.AcquisitionSamples.Count(m => m.Status == SampleStatus.Completed);
            if (isSequenceQueuedEvent)
            {
                instrumentEvent.DetailSequence = new AddSequenceActivityEventDetail()
                {
                    AddSequenceEventType = AddSequenceEventType.Pending,
                    SequenceId = sequence.Id.ToString(),
                    SequenceName = sequence.Name,
                    SampleCountTotal = sampleCountTotal,
                    SampleCountCompleted = sampleCountCompleted
                };
            }
            else if (runEventType == RunEvent.SequenceStart)
            {
                instrumentEvent.DetailSequence = new AddSequenceActivityEventDetail()
                {
                    AddSequenceEventType = AddSequenceEventType.Started,
                    SequenceId = sequence.Id.ToString(),
                    SequenceName = sequence.Name,
                    SampleCountTotal = sampleCountTotal,
                    SampleCountCompleted = sampleCountCompleted
                };
            }
            else if (runEventType == RunEvent.DataComplete)
            {
                // A DataComplete becomes an Aborted event only if some sample is still
                // Convoluting; otherwise nothing is recorded or synced.
                if (sequence.AcquisitionSamples.Count(m => m.Status == SampleStatus.Convoluting) == 0)
                {
                    return;
                }

                instrumentEvent.DetailSequence = new AddSequenceActivityEventDetail()
                {
                    AddSequenceEventType = AddSequenceEventType.Aborted,
                    SequenceId = sequence.Id.ToString(),
                    SequenceName = sequence.Name,
                    SampleCountTotal = sampleCountTotal,
                    SampleCountCompleted = sampleCountCompleted
                };
            }
            else if (runEventType == RunEvent.SequenceComplete)
            {
                instrumentEvent.DetailSequence = new AddSequenceActivityEventDetail()
                {
                    AddSequenceEventType = AddSequenceEventType.Completed, // SequenceFinished
                    SequenceId = sequence.Id.ToString(),
                    SequenceName = sequence.Name,
                    SampleCountTotal = sampleCountTotal,
                    SampleCountCompleted = sampleCountCompleted
                };
            }
            else
            {
                // Reached when runEventType is null on a non-queued call or is any other event;
                // the caller's catch reports it.
                throw new Exception(string.Format("runEventType '{0}' not recognized", runEventType));
            }

            lock (_previoulySeenSequences)
            {
                // SingleOrDefault throws if two entries share an id, so every add path checks for
                // an existing entry under the same lock.
                AddSequenceActivityEventDetail seenSequence = _previoulySeenSequences.SingleOrDefault(s => s.SequenceId == sequence.Id.ToString());
                if (seenSequence != null)
                {
                    // Updating in place keeps the entry's anonymous number and anonymized name
                    // from when it was first added.
                    seenSequence.AddSequenceEventType = instrumentEvent.DetailSequence.AddSequenceEventType;
                    seenSequence.SampleCountTotal = sampleCountTotal;
                    seenSequence.SampleCountCompleted = sampleCountCompleted;
                    _progressNotifier.RaiseNotifyVerbose("VerboseAcquisition", "UpdateRecordSequenceActivityEvents-" + sequenceId + "-" + instrumentEvent.DetailSequence.AddSequenceEventType);
                }
                else
                {
                    if (instSettings.AnonymousSampleMode)
                    {
                        // New anonymous sequences continue from the last numbered entry: with
                        // entries numbered 1 and 2, the next gets 3. Clearing the list on an empty
                        // queue restarts numbering at 1.
                        AddSequenceActivityEventDetail lastSequence = _previoulySeenSequences.FindLast(x => x.IsAnonymousSampleMode && x.AnonymousSequenceNumber != null && x.AnonymousSequenceNumber > 0);
                        if (lastSequence == null)
                        {
                            instrumentEvent.DetailSequence.AnonymousSequenceNumber = 1;
                        }
                        else
                        {
                            instrumentEvent.DetailSequence.AnonymousSequenceNumber = lastSequence.AnonymousSequenceNumber + 1;
                        }
                        instrumentEvent.DetailSequence.IsAnonymousSampleMode = instSettings.AnonymousSampleMode;
                        instrumentEvent.DetailSequence.SequenceName = "Sequence (Anonymous)";
                    }
                    _previoulySeenSequences.Add(instrumentEvent.DetailSequence);
                    _progressNotifier.RaiseNotifyVerbose("VerboseAcquisition", "AddRecordSequenceActivityEvents-" + sequenceId + "-" + instrumentEvent.DetailSequence.AddSequenceEventType);
                }
            }

            // The event is always buffered, even when the sync below is deferred.
            _localAgentDb.BufferedMessageDal.InsertMessage(instrumentEvent);

            if (instrumentEvent.DetailSequence.AddSequenceEventType == AddSequenceEventType.Completed)  //"Waiting for other users' sequences to finish..."
            {
                lock (_previoulySeenSequences)
                {
                    // A Completed event is not synced while any sequence is still Pending, so its
                    // message waits in the buffer until a later sync.
                    if (_previoulySeenSequences.Count(p => p.AddSequenceEventType == AddSequenceEventType.Pending) > 0)
                    {
                        return;
                    }
                }
            }

            _localAgentDb.SynchronizeManager.TrySynchronize();
        }

        /// <summary>
        /// Adds a Pending entry for each queued sequence the shared list does not yet hold. An
        /// empty queue instead clears the whole list, which also resets anonymous numbering.
        /// </summary>
        private void RecordSequenceQueuedEvent()
        {
            Guid[] currentSequenceIds = _acquisitionClient.GetSequenceQueue();
            _progressNotifier.RaiseNotifyVerbose("VerboseAcquisition", "RecordSequenceQueuedEvent-" + currentSequenceIds.Length + "-" + _previoulySeenSequences.Count);
            if (currentSequenceIds.Length == 0)
            {
                lock (_previoulySeenSequences)
                {
                    _previoulySeenSequences.Clear();
                }
                return;
            }

            foreach (Guid sequenceId in currentSequenceIds)
            {
                // The first id in the queue is never recorded here; for a queue A, B, C where B is
                // already known, only C is added as Pending.
                if(sequenceId != currentSequenceIds.FirstOrDefault()) //it is possilbe that is not in run queue (e.g. is just submitted or idle) - therfore we need the !=
                {
                    _progressNotifier.RaiseNotifyVerbose("VerboseAcquisition", "InsideFirst-" + sequenceId);
                    AddSequenceActivityEventDetail seenSequence;
                    lock (_previoulySeenSequences)
                    {
                        seenSequence = _previoulySeenSequences.SingleOrDefault(s => s.SequenceId == sequenceId.ToString());
                    }
                    if (seenSequence == null) //could have already been started etc.
                    {
                        _progressNotifier.RaiseNotifyVerbose("VerboseAcquisition", "InsideSecond-" + sequenceId);
                        // Passing null as the run event with the queued flag set selects the
                        // Pending branch.
                        RecordSequenceActivityEvents(sequenceId, null, true);
                    }
                }
            }
        }

        /// <summary>
        /// Every currently queued id is added to the tracker first, so a sequence seen in any
        /// earlier queue snapshot can later be detected as gone.
        /// </summary>
        private void RecordSequenceDeleteEvent()
        {
            var currentSequenceIds = _acquisitionClient.GetSequenceQueue();

            foreach (Guid seq in currentSequenceIds)
            {
                DetectTerminated.AddSequenceQueued(seq.ToString());
            }

            // An id is reported as terminated when the tracker saw it queued, it is no longer in
            // the queue, it never started, and it was not already reported. For example, with A
            // and B queued, A started and the queue now empty, only B is reported.
            foreach (string terminatedId in DetectTerminated.SequenceIdsQueued.Where(m => !currentSequenceIds.Any(sid => sid.ToString() == m)).Where(m => !DetectTerminated.SequenceIdsStarted.Any(sid => sid == m)).Where(m => !DetectTerminated.SequenceIdsTerminated.Any(sid => sid == m)).ToList())
            {
                DetectTerminated.AddSequenceTerminated(terminatedId);

                var instrumentEvent = new AddInstrumentEvent()
                {
                    EventCategory = EventCategory.Sequence, //1
                    EventTimestamp = UnixTimeUtil.UnixTimeNow(),
                    EventValue = terminatedId,
                    Operator = ICAgentSettingsInstance.ActiveTfcUsername,
                    DetailSequence = new AddSequenceActivityEventDetail()
                    {
                        AddSequenceEventType = AddSequenceEventType.Terminated, //"Acquisition was abruptly terminated"
                        SequenceId = terminatedId
                    }
                };
                // Only the first four characters of the id are logged.
                _progressNotifier.RaiseNotifyVerbose("VerboseAcquisition", "Sequence Terminated " + terminatedId.Substring(0,4));
                _localAgentDb.BufferedMessageDal.InsertMessage(instrumentEvent);
                // Each terminated sequence is buffered and synced on its own.
                _localAgentDb.SynchronizeManager.TrySynchronize();
            }

            if (currentSequenceIds.Length == 0)
            {
                // Clearing runs after reporting, so sequences that vanish with the last queue
                // entry are still reported before the tracker forgets them.
                DetectTerminated.Clear();
            }
        }

        /// <summary>
        /// Rebuilds the sequence's status after a sample change and stores it in the shared list,
        /// with a buffered and synced event.
        /// </summary>
        private void RecordSampleDeleteEvent(Guid sequenceId)
        {
            var sequence = _acquisitionClient.GetSequence(sequenceId);
            if (sequence == null)
            {
                _progressNotifier.RaiseNotify("Acquisition", string.Format("Unable to record sequence/sample delete event, sequence {0} not found", sequenceId), ProgressNotifyColor.Warning);
                return;
            }

            if (sequence.AcquisitionSamples.Count >= 0)
            {
                var sampleCountTotal = sequence.AcquisitionSamples.Count;
                var sampleCountCompleted = sequence.AcquisitionSamples.Count(m => m.Status == SampleStatus.Completed);
                // Any Completed or Acquiring sample makes the status Started; for example, 3
                // samples with none completed and none acquiring give Pending.
                var samplesActive = sequence.AcquisitionSamples.Count(m => m.Status == SampleStatus.Acquiring);

                var instrumentEvent = new AddInstrumentEvent()
                {
                    EventCategory = EventCategory.Sequence,
                    EventTimestamp = UnixTimeUtil.UnixTimeNow(),
                    EventValue = sequence.Id.ToString(),
                    Operator = ICAgentSettingsInstance.ActiveTfcUsername,
                    DetailSequence = new AddSequenceActivityEventDetail()
                    {
                        AddSequenceEventType = sampleCountCompleted > 0 || samplesActive > 0 ? AddSequenceEventType.Started : AddSequenceEventType.Pending,
                        SequenceId = sequence.Id.ToString(),
                        SequenceName = sequence.Name,
                        SampleCountTotal = sampleCountTotal,
                        SampleCountCompleted = sampleCountCompleted
                    }
                };

                // The lookup and the update or add are one step, so no id is added twice.
                lock (_previoulySeenSequences)
                {
                    var seenSequence = _previoulySeenSequences.SingleOrDefault(s => s.SequenceId == sequenceId.ToString());
                    if (seenSequence != null)
                    {
                        seenSequence.AddSequenceEventType = instrumentEvent.DetailSequence.AddSequenceEventType;
                        seenSequence.SampleCountTotal = sampleCountTotal;
                        seenSequence.SampleCountCompleted = sampleCountCompleted;
                    }
                    else
                    {
                        _previoulySeenSequences.Add(instrumentEvent.DetailSequence);
                    }
                }
                _localAgentDb.BufferedMessageDal.InsertMessage(instrumentEvent);
                _localAgentDb.SynchronizeManager.TrySynchronize();
            }
        }

        /// <summary>      
        /// Method to check if the experiment selected by user has been created by Acquire X, based on the contents stored in user defined parameters
        /// <param name="sequenceId">Sequence Id of the experiment for which need to check if it is created by Acquire X</param>
        /// </summary>
        public bool IsAcquireXExperiment(Guid sequenceId)
        {
            if (sequenceId == Guid.Empty)
            {
                // With an empty id, the first sequence in the queue is checked instead; an empty
                // queue means no AcquireX run.
                Guid[] sequenceIds = _acquisitionClient.GetSequenceQueue();
                if (sequenceIds.Length == 0)
                {
                    return false;
                }
                else
                {
                    sequenceId = sequenceIds[0];
                }
            }
            // The AcquireX marker is read from user text slot 19 of the sequence's first sample. A
            // sequence not readable yet or without samples has none.
            var experimentname = _acquisitionClient.GetSequence(sequenceId)?.AcquisitionSamples.FirstOrDefault()?.UserText[19];

            if (!string.IsNullOrWhiteSpace(experimentname))
            {
                try
                {
                    // The slot must hold a JSON object of string values. Malformed text or other
                    // value types throw and end up as false.
                    Dictionary<string, string> deserialized = (Dictionary<string, string>)JsonConvert.DeserializeObject(experimentname, typeof(Dictionary<string, string>));
                    Guid guid;
                    // True only when the object has an "id" key that parses as a GUID other than
                    // the empty one; for example, {"name":"x"} returns false.
                    if (deserialized.ContainsKey("id") && Guid.TryParse(deserialized["id"], out guid) && !guid.Equals(Guid.Empty))
                        return true;
                    else
                        return false;
                }
                catch
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// While an AcquireX sequence runs, Pause, Resume and Stop do nothing and give no sign that
        /// they were ignored.
        /// </summary>
        public void Pause()
        {
            if (!IsRunningAcquireX)
            {
                _acquisitionClient.Pause();
            }
        }

        public void Resume()
        {
            if (!IsRunningAcquireX)
            {
                _acquisitionClient.Resume();
            }
        }

        public void Stop()
        {
            if (!IsRunningAcquireX)
            {
                _acquisitionClient.Stop();
            }
        }

        /// <summary>
        /// Checks the status of Acquisition Client
        /// </summary>
        /// <returns>
        /// True if IsConnected is true, false if IsConnected is false or Acquisition Client is null
        /// </returns>
        public bool IsConnected
        {
            // Reading this property can block for up to about 34 seconds, because it waits first
            // for the client to exist and then for it to connect.
            get { return GetAcquisitionClientStatus(); }
        }

        private bool GetAcquisitionClientStatus()
        {
            // Without Foundation installed, the result is false and the client is never touched.
            if (!ICAgentSettingsInstance.IsFoundationInstalled)
            {
                return false;
            }

            // Since the acquisitionClient variable may be not yet instantiated, the variable have to be checked for null before it's value is being checked for being connected
            int tryIndex = 1;
            DateTime dtNow = DateTime.Now;
            // Waits for InitializeAsync to assign the client, polling every 700 ms and giving up
            // after about 16.8 seconds.
            while (_acquisitionClient == null)
            {
                if (tryIndex == 1 || tryIndex > 10)
                {
                    _progressNotifier.RaiseNotifyVerbose("VerboseAcquisition", "Connecting to _acquisitionClient instance, try " + tryIndex);
                }
                if (tryIndex >= 25)
                {
                    var tsNow = DateTime.Now - dtNow;
                    _progressNotifier.RaiseNotify("Acquisition", string.Format("Unable to connect to _acquisitionClient instance after {0} tries over {1:##,###.#} minutes", tryIndex, tsNow.TotalMinutes), ProgressNotifyColor.Warning);
                    return false;
                }
                tryIndex++;
                Thread.Sleep(700);
            }

            tryIndex = 1;
            dtNow = DateTime.Now;
            // A second, separate budget of the same length, about 16.8 seconds, waits for the
            // connection.
            while (_acquisitionClient != null && !_acquisitionClient.IsConnected)
            {
                if (tryIndex == 1 || tryIndex > 10)
                {
                    _progressNotifier.RaiseNotifyVerbose("VerboseAcquisition", "Connecting to acquisitionClient isConnected, try " + tryIndex);
                }
                if (tryIndex >= 25)
                {
                    var tsNow = DateTime.Now - dtNow;
                    _progressNotifier.RaiseNotify("Acquisition", string.Format("Unable to verify acquisitionClient isConnected after {0} tries over {1:##,###.#} minutes", tryIndex, tsNow.TotalMinutes), ProgressNotifyColor.Warning);
                    return false;
                }
                tryIndex++;
                Thread.Sleep(700);
            }

            if (_acquisitionClient.IsConnected)
            {
                // Each successful check logs a Healthy notice, so frequent reads of IsConnected
                // repeat it.
                _progressNotifier.RaiseNotify("Acquisition", "GetAcquisitionClientStatus(), acquisition client connected", ProgressNotifyColor.Healthy);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Set by run events and at subscription time. Pause, Resume and Stop read it to decide
        /// whether to pass the command on.
        /// </summary>
        public bool IsRunningAcquireX { get; private set; }
    }
}
