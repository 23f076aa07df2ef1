/*
 * Reports the configured instruments to the local database and the cloud gateway. Startup, the
 * acquisition server's connect event and registration all start a report. Each request queues a
 * thread-pool task and returns at once. Inside the task, a lock-guarded _isRunning flag lets one
 * report proceed at a time and drops overlapping requests. The report reads the current
 * instruments from the acquisition listener and the previous ones from the local database, and
 * asks the change manager for the differences. When there are changes, or on registration, it
 * merges stored serial numbers, validates, saves and raises a change event, then pushes the
 * changes to the cloud.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Agent.InstrumentConfigReporter.Chromeleon_SII;
using Brimerel.Adapt.BaseModel;
using Brimerel.Agent.InstrumentConfigReporter;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.ConfiguredInstruments;
using Brimerel.Agent.Service.Contracts.Logic;
using Brimerel.Agent.Service.Contracts.InstrumentConfigReporter;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Inst;

namespace Agent.InstrumentConfigReporter.Acquisition.ConfiguredInstruments
{
    public class InstrumentConfigurationReporter : IInstrumentConfigurationReporter
    {
        private readonly IGwClientFactory _gwClientFactory;
        private readonly IKnownConfiguredManager _knownConfiguredManager;
        private readonly ILocalAgentDb _localAgentDb;
        /// <summary>
        /// True until the first TryTestCloudHealthWhenLocal call; after that the health wait is
        /// never attempted again.
        /// </summary>
        private bool _firstReport = true;
        private readonly IAcquisitionListener _acquisitionListener;
        private readonly IUpdateInstrumentConfiguredToCloud _updateInstrumentConfiguredToCloud;
        private readonly ICMConfigurationManager _cmConfigurationManager;
        private readonly IInstrumentConfigChangeManager _instrumentConfigurationChangeManager; 
        private readonly ISymptomCodeManager _symptomCodeManager;
        private readonly ISIIAccessor _iSIIAccessor;
        private readonly IValidateInstrumentSerialNumberManager _validateInstrumentSerialNumberManager;
        private readonly ICmSiiIntrumentConfigurationResponse _cmSiiIntrumentConfigurationResponse;
        private readonly IChromeleonAccessorSignature _chromeleonAccessorSignature;
        private readonly IServiceContactInfoManager _serviceContactInfoManager;
        private IProgressNotifier _progressNotifier;
        private readonly IAlmanacStateManager _almanacStateManager;
        /// <summary>
        /// Set under _runLock by the report task that passes both checks, and cleared in that
        /// task's finally block.
        /// </summary>
        private bool _isRunning;
        private readonly object _runLock = new object();
        private readonly IAdaptGwClient _adaptGwClient;
        /// <summary>
        /// Source name used only for the log-only message written by ReportConfiguredFromStartup.
        /// </summary>
        private const string EventSource = "ServiceInventoryManager";
        /// <summary>
        /// Prevents attaching the connect handler twice, which would start an extra report for
        /// every connection event.
        /// </summary>
        private bool _isOnServerConnectionEventSubscribed;

        /// <summary>
        /// Only stores the dependencies; no handler is attached and no report starts until one of
        /// the public methods is called.
        /// </summary>
        public InstrumentConfigurationReporter(IGwClientFactory gwClientFactory, IKnownConfiguredManager knownConfiguredManager, ILocalAgentDb localAgentDb, IAcquisitionListener acquisitionListener, IUpdateInstrumentConfiguredToCloud updateInstrumentConfiguredToCloud, IAdaptGwClient adaptGwClient, IProgressNotifier progressNotifier, ICMConfigurationManager cmConfigurationManager, ISymptomCodeManager symptomCodeManager, IInstrumentConfigChangeManager instrumentConfigurationChangeManager, ISIIAccessor sIIAccessor, IValidateInstrumentSerialNumberManager validateInstrumentSerialNumberManager, ICmSiiIntrumentConfigurationResponse cmSiiIntrumentConfigurationResponse , IChromeleonAccessorSignature chromeleonAccessorSignature, IServiceContactInfoManager serviceContactInfoManager, IAlmanacStateManager almanacStateManager)
        {
            _gwClientFactory = gwClientFactory;
            _iSIIAccessor = sIIAccessor;
            _knownConfiguredManager = knownConfiguredManager;
            _localAgentDb = localAgentDb;
            _acquisitionListener = acquisitionListener;
            _updateInstrumentConfiguredToCloud = updateInstrumentConfiguredToCloud;
            _progressNotifier = progressNotifier;
            _adaptGwClient = adaptGwClient;
            _cmConfigurationManager = cmConfigurationManager;
            _symptomCodeManager = symptomCodeManager;
            _instrumentConfigurationChangeManager = instrumentConfigurationChangeManager;
            _validateInstrumentSerialNumberManager = validateInstrumentSerialNumberManager;
            _cmSiiIntrumentConfigurationResponse = cmSiiIntrumentConfigurationResponse;
            _chromeleonAccessorSignature = chromeleonAccessorSignature;
            _serviceContactInfoManager = serviceContactInfoManager;
            _almanacStateManager = almanacStateManager;
        }

        public void InitializeHandlerForAcqServerConnection()
        {
            if (!_isOnServerConnectionEventSubscribed)
            {
                // IsConnected is read before the handler is attached, so a connection that already
                // exists still gets one report here; later connects go through the handler.
                var initialConnectionCheck = _acquisitionListener.IsConnected;
                // The handler ignores the event data and always starts a normal report, never a
                // registration one, and does not refresh the SII state first.
                _acquisitionListener.OnConnectOfSeverConnection += (sender, args) => ReportConfiguredInstrumentsAsync();
                _isOnServerConnectionEventSubscribed = true;
                if (initialConnectionCheck)
                {
                    // The SII state is refreshed first because the report reads IsSiiConfigured.
                    _iSIIAccessor.RefreshSiiConfigured();
                    ReportConfiguredInstrumentsAsync();
                }
            }
        }

        public void ReportConfiguredFromStartup()
        {
            // Only exceptions raised before the task is queued reach this catch; failures inside
            // the report are caught within its task.
            try
            {
                _iSIIAccessor.RefreshSiiConfigured();
                ReportConfiguredInstrumentsAsync();
            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotifyLogOnly(EventSource,
                    "Exception during ReportConfiguredFromStartup call from startup " + ex.Message);
            }
        }

        public void ReportConfiguredInstrumentsNoFoundationAsync()
        {
            // Sends an empty instrument list with null mass spec image name and serial on a pool
            // task, without taking _runLock or checking _isRunning.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    var req = new UpdateInstConfiguredRequest
                    {
                        Configured = new List<InstConfigured>(),
                        FirstMassSpecImageName = null,
                        MSSerialNumber = null
                    };
                    _updateInstrumentConfiguredToCloud.SendToGwApi(req);
                }
                catch (Exception ex)
                {
                    _progressNotifier.RaiseNotifyError("Acquisition", ex, null, "ReportConfiguredInstrumentsNoFoundationAsync");
                }
            });
        }

        /// <summary>
        /// isTriggeredFromRegistration forces the save step even when no changes are detected, and
        /// it suppresses the change event.
        /// </summary>
        public void ReportConfiguredInstrumentsAsync(bool isTriggeredFromRegistration = false)
        {            
            Task.Factory.StartNew(() =>
            {
                // Stays false for a task that returns early from the lock, so that task's finally
                // block leaves a running report's flag set.
                var isThisRun = false;
                try
                {
                    // _isRunning is checked and set under one lock, so only one report runs at a
                    // time.
                    lock (_runLock)
                    {
                        if (_isRunning)
                        {
                            _progressNotifier.RaiseNotify("Acquisition",
                                "ReportConfiguredInstruments already running");
                            return;
                        }
                        // No report is made when Chromeleon is installed.
                        if (ICAgentSettingsInstance.IsChromeleonInstalled)
                        {
                            // This return leaves _isRunning untouched, because the flag is set
                            // only after both checks pass.
                            _progressNotifier.RaiseNotify("Acquisition",
                                "ReportConfiguredInstruments called : System running on Chromeleon");
                            return;
                        }

                        _isRunning = isThisRun = true;
                    }
                    // IsSiiConfigured holds whatever RefreshSiiConfigured last set; each report
                    // with SII configured repeats the event, watcher and configuration setup in
                    // this order.
                    if (_iSIIAccessor.IsSiiConfigured)
                    {
                        _progressNotifier.RaiseNotify("Acquisition",
                            "ReportConfiguredInstruments called as SII is Configured");
                        _cmSiiIntrumentConfigurationResponse.InitializeEvent();
                        _chromeleonAccessorSignature.InitializeSiiCmWatcher();
                        _chromeleonAccessorSignature.LoadConfiguration();
                    }

                    // The count message tolerates a null result and shows it as 0.
                    var currentInstConfig = _acquisitionListener.QueryConfiguredInstruments();

                    // Read before DeleteAndInsertInstrumentExceptId below replaces the stored
                    // rows, so this is the previous snapshot used to carry serial numbers and
                    // service providers over.
                    var lastInstConfig = _localAgentDb.LocalInstrumentConfigurationDal.Get();

                    _progressNotifier.RaiseNotify("Acquisition",
                        $"Detected {currentInstConfig?.Count ?? 0} configured instruments.");

                    // The health wait is tried only when cloud connection is allowed; otherwise
                    // _firstReport stays true for a later report.
                    if (_gwClientFactory.IsCloudConnectAllowed)
                    {
                        TryTestCloudHealthWhenLocal();
                    }

                    // changeList is sent to the cloud below even when it is empty; only the
                    // save-and-notify block depends on it having entries.
                    var changeList = _instrumentConfigurationChangeManager.UpdateCurrentConfiguredInstruments(currentInstConfig);

                    if (changeList.Count > 0 || isTriggeredFromRegistration) //Changed
                    {
                        // Matching uses both InstrumentNameDisplay and InstrumentType. Example:
                        // current item X of type GC with a blank serial, stored match with serial
                        // S1 and provider P, gives serial S1 and provider P. A non-blank current
                        // serial is kept, but ServiceProvider is always taken from the match, even
                        // when null.
                        foreach (var item in currentInstConfig)
                        {
                            LocalInstrumentConfiguration lastInst = lastInstConfig.Find(i => i.InstrumentNameDisplay.Equals(item?.InstrumentNameDisplay) && i.InstrumentType.Equals(item?.InstrumentType));
                            if (lastInst != null)
                            {
                                if (string.IsNullOrWhiteSpace(item.SerialNumber))
                                {
                                    item.SerialNumber = lastInst?.SerialNumber;
                                }
                                item.ServiceProvider = lastInst?.ServiceProvider;
                            }
                        }

                        // Validation needs a token; without one, the merged list is saved
                        // unvalidated.
                        if (ICAgentSettingsInstance.HasToken())
                        {
                            // A non-blank error is only logged and the report continues; the
                            // returned list replaces the current one only when it is not null.
                            var (listOfConfigs, error) = _validateInstrumentSerialNumberManager.ValidateSerialNumber(currentInstConfig);
                            if (!string.IsNullOrWhiteSpace(error))
                            {
                                _progressNotifier.RaiseNotify("Acquisition",
                                    $"Received Error on SN Validation : {error}");
                            }

                            if (listOfConfigs != null)
                            {
                                currentInstConfig = listOfConfigs;
                            }
                        }

                        // Entries with Id SiiXcalibur are dropped before saving, and the same id
                        // is passed to the DAL call as the excepted id.
                        var filteredInstConfigs = currentInstConfig.Where(i => i.Id != "SiiXcalibur").ToList();

                        _localAgentDb.LocalInstrumentConfigurationDal.DeleteAndInsertInstrumentExceptId(filteredInstConfigs, "SiiXcalibur");
                        if (!isTriggeredFromRegistration)
                        {
                            // The event carries the list re-read from the database after saving,
                            // not the in-memory list.
                            _progressNotifier.RaiseNotifyInstConfigChangedEvent(_localAgentDb.LocalInstrumentConfigurationDal.Get());
                        }
                    }                    

                    _updateInstrumentConfiguredToCloud.UpdateInstConfigAndLogbookEntry(changeList);

                    // Contact info is sent on every report that gets this far with a token,
                    // whether or not anything changed.
                    if (ICAgentSettingsInstance.HasToken())
                    {
                        _serviceContactInfoManager.SendServiceContactInfoToSignatureDB();
                    }
                }
                catch (Exception ex)
                {
                    // Any exception ends the report here; the finally block still releases the
                    // flag if this task set it.
                    _progressNotifier.RaiseNotifyError("Acquisition", ex, "ReportConfiguredInstrumentsAsync",
                        "ReportConfiguredInstrumentsAsync");
                }
                finally
                {
                    // Only the run that set the flag clears it.
                    if (isThisRun)
                    {
                        _isRunning = false;
                    }
                }
            });
        }

        private void TryTestCloudHealthWhenLocal()
        {
            // Waits only on the first call and only in the Local environment. It runs up to six
            // rounds of a 10-second sleep followed by a health check, stopping at the first
            // success. Example: success on the third check means 30 seconds; no success means
            // about 60 seconds. The report task and its _isRunning flag stay held throughout.
            if (_firstReport
                && AgentServiceConfiguration.TfcEnvironment ==
                TfcEnvironment.Local)
            {
                for (var i = 0; i < 6; i++)
                {
                    Thread.Sleep(10000);
                    var healthCheck = _gwClientFactory.GetHealthCheck();
                    if (healthCheck.IsSuccess)
                        break;
                }
            }

            // Cleared on every call, so a first report outside Local also disables the wait for
            // all later reports.
            _firstReport = false;
        }
    }
}
