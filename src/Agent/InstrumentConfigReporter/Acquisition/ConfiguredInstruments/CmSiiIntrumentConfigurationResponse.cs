/*
 * Receives instrument lists pushed by an external configuration monitor process and turns each
 * module into a local configuration row, then reconciles those rows with the local database and
 * the cloud. InitializeEvent restarts the monitor executable and attaches the handler to the
 * accessor's configuration event once. The handler splits modules into MS rows, which are filled
 * from plugin metadata, and LC rows, which all share the Id "SiiXcalibur". It then runs the MS
 * update path followed by the LC update path. When changes are found, each path carries over
 * stored serial numbers and service providers, validates serials if a token exists, rewrites its
 * own rows in the local table and raises a change notification, and each path then passes its
 * change list to the cloud. A running flag drops events that arrive while a list is still being
 * processed.
 */
using Agent.InstrumentConfigReporter.Chromeleon_SII;
using Agent.InstrumentConfigReporter.PluginLogic;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using Brimerel.Agent.InstrumentConfigReporter;
using Brimerel.Agent.InstrumentConfigReporter.ChromeleonManager;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.ConfiguredInstruments;
using Brimerel.Agent.Service.Contracts.InstrumentConfigReporter;
using Brimerel.Agent.Service.Contracts.Logic;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Inst;
using Brimerel.ICSCommon.Model.ServiceRequest;

namespace Agent.InstrumentConfigReporter.Acquisition.ConfiguredInstruments
{
    /// <summary>
    /// The subscription flag and the running flag are instance state, so the once-only subscription
    /// and the overlap guard apply per instance of this class.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class CmSiiIntrumentConfigurationResponse : ICmSiiIntrumentConfigurationResponse
    {
        /// <summary>
        /// Used as the source of every log and notification raised here except one in
        /// ValidateSiiSerialNumber, which passes "Acquisition" instead.
        /// </summary>
        private const string eventSource = "CmSiiIntrumentConfigurationResponse";
        private readonly ILocalAgentDb _localAgentDb;
        private readonly IUpdateInstrumentConfiguredToCloud _updateInstrumentConfiguredToCloud;
        private readonly IAdaptGwClient _adaptGwClient;
        private readonly IProgressNotifier _progressNotifier;
        private readonly IChromeleonAccessorSignature _chromeleonAccessorSignature;
        private readonly IInstrumentConfigChangeManager _instrumentConfigurationChangeManager;
        private readonly ICMConfigurationManager _cmConfigurationManager;
        private readonly ISIIAccessor _sIIAccessor;
        private readonly IInstalledSoftwareManager _installedSoftwareManager;
        private readonly ICmUpdateInstrumentStatusOnCloud _cmUpdateInstrumentStatusOnCloud;
        private readonly IValidateInstrumentSerialNumberManager _validateInstrumentSerialNumberManager;
        private readonly IAlmanacStateManager _almanacStateManager;
        private readonly IServiceContactInfoManager _serviceContactInfoManager;
        private readonly IUpdateInstrumentStatusOnCloud _updateInstrumentStatusOnCloud;
        private LocalInstrumentConfiguration InstrumentConfiguration { get; set; }
        /// <summary>
        /// Set after the first subscription so that repeated InitializeEvent calls don't attach the
        /// handler again, which would run it more than once per event.
        /// </summary>
        private bool _isCMSiiInfoReceivedEventSubscribed { get; set; }
        private bool _isSiiWatcherInitialized { get; set; }
        private bool _isCmWatcherInitialized { get; set; }
        /// <summary>
        /// Registry path under HKEY_LOCAL_MACHINE that GetVersion opens; the Wow6432Node segment is
        /// where 32-bit software keys live on 64-bit Windows.
        /// </summary>
        public const string siiRegKey = @"SOFTWARE\Wow6432Node\Finnigan\XCalibur\Devices\SiiXcalibur";
        /// <summary>
        /// True while the handler is processing a list; an event that arrives in that window is
        /// logged and dropped, not queued for later.
        /// </summary>
        private bool _isRunning;

        /// <summary>
        /// Only stores the injected collaborators; nothing is started or subscribed here, so
        /// InitializeEvent must run before any configuration event reaches this instance.
        /// </summary>
        public CmSiiIntrumentConfigurationResponse(ILocalAgentDb localAgentDb,
            IUpdateInstrumentConfiguredToCloud updateInstrumentConfiguredToCloud,
            IAdaptGwClient adaptGwClient,
            IProgressNotifier progressNotifier,
            IChromeleonAccessorSignature chromeleonAccessorSignature,
            ICMConfigurationManager cMConfigurationManager,
            ISIIAccessor sIIAccessor,
            IInstalledSoftwareManager installedSoftwareManager,
            ICmUpdateInstrumentStatusOnCloud cmUpdateInstrumentStatusOnCloud,
            IInstrumentConfigChangeManager instrumentConfigurationChangeManager,
            IValidateInstrumentSerialNumberManager validateInstrumentSerialNumberManager,
            IAlmanacStateManager almanacStateManager,
            IServiceContactInfoManager serviceContactInfoManager,
            IUpdateInstrumentStatusOnCloud updateInstrumentStatusOnCloud)
        {
            _localAgentDb = localAgentDb;
            _updateInstrumentConfiguredToCloud = updateInstrumentConfiguredToCloud;
            _adaptGwClient = adaptGwClient;
            _chromeleonAccessorSignature = chromeleonAccessorSignature;
            _instrumentConfigurationChangeManager = instrumentConfigurationChangeManager;
            _cmConfigurationManager = cMConfigurationManager;
            _sIIAccessor = sIIAccessor;
            _installedSoftwareManager = installedSoftwareManager;
            _cmUpdateInstrumentStatusOnCloud = cmUpdateInstrumentStatusOnCloud;
            _validateInstrumentSerialNumberManager = validateInstrumentSerialNumberManager;
            _progressNotifier = progressNotifier;
            _almanacStateManager = almanacStateManager;
            _serviceContactInfoManager = serviceContactInfoManager;
            _updateInstrumentStatusOnCloud = updateInstrumentStatusOnCloud;
        }

        /// <summary>
        /// Can be called repeatedly: the monitor process is restarted on every call, but the event
        /// handler is attached only on the first.
        /// </summary>
        public void InitializeEvent()
        {
            try
            {
                // StartChromeleonProcess catches and logs its own failures, so a failed start
                // doesn't prevent the subscription below.
                StartChromeleonProcess();

                if (!_isCMSiiInfoReceivedEventSubscribed)
                {
                    _chromeleonAccessorSignature.OnCmSiiConfigurationReceived += e_OnCmSiiConfigurationReceived;
                    _isCMSiiInfoReceivedEventSubscribed = true;
                    _progressNotifier.RaiseNotifyLogOnly(eventSource, "Subscribed for OnCmSiiConfigurationReceived event");
                }
            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotifyLogOnly(eventSource, "Error while starting CM process from Agent Service or OnCmSiiConfigurationReceived event " + ex.Message);
            }
        }

        /// <summary>
        /// To Start  'ChromeleonInstrumentConfigurationMonitor.exe' Process from Agent Service Directory
        /// </summary>
        public void StartChromeleonProcess()
        {
            // Compares enum values by order, so this runs only in BCIDev or any environment
            // declared after it; otherwise no process is killed or started.
            if (AgentServiceConfiguration.TfcEnvironment >= TfcEnvironment.BCIDev)
            {
                try
                {
                    // Kills every running copy by process name before starting a new one, so only
                    // the newly started monitor is left; each handle is disposed after Kill.
                    foreach (Process processToKill in Process.GetProcessesByName("ChromeleonInstrumentConfigurationMonitor"))
                    {
                        _progressNotifier.RaiseNotifyLogOnly(eventSource, $"Killing the existing process from StartChromeleonProcess: {DateTime.UtcNow}");
                        processToKill.Kill();
                        processToKill.Dispose();
                    }
                    // Fixed absolute install path; when the file is absent nothing is started and
                    // nothing is logged.
                    var newAppPath = "C:\\Program Files\\Brimerel\\InstConnectAgent\\InstrumentAgentService\\CM-Monitor\\ChromeleonInstrumentConfigurationMonitor.exe";
                    if (File.Exists(newAppPath))
                    {
                        // The "runas" verb asks the shell to start the program elevated, and verbs
                        // only take effect when UseShellExecute is true.
                        ProcessStartInfo startInfo = new ProcessStartInfo(newAppPath)
                        {
                            CreateNoWindow = true,
                            UseShellExecute = true,
                            Verb = "runas"
                        };
                        // Process.Start can return null when the shell starts no new process;
                        // disposing the returned object frees only the handle and leaves the
                        // monitor running.
                        Process.Start(startInfo)?.Dispose();
                        _progressNotifier.RaiseNotifyLogOnly(eventSource, $"ChromeleonInstrumentConfigurationMonitor.exe process started from StartChromeleonProcess: {DateTime.UtcNow}");
                    }
                }
                catch (Exception ex)
                {
                    _progressNotifier.RaiseNotifyLogOnly(eventSource, "Exception during CM process startup : " + ex.Message);
                }
            }
        }

        /// <summary>
        /// To Kill  'ChromeleonInstrumentConfigurationMonitor.exe' Process when Agent Service is shut down
        /// </summary>
        public void KillChromeleonProcess()
        {
            try
            {
                // Same environment gate as the start method; every process with the monitor's name
                // is killed, and Kill doesn't wait for the process to exit.
                if (AgentServiceConfiguration.TfcEnvironment >= TfcEnvironment.BCIDev)
                {
                    foreach (Process processToKill in Process.GetProcessesByName("ChromeleonInstrumentConfigurationMonitor"))
                    {
                        processToKill.Kill();
                        _progressNotifier.RaiseNotifyLogOnly(eventSource, $"Killed CM process from KillChromeleonProcess {DateTime.UtcNow}");
                    }
                }
            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotifyLogOnly(eventSource, "Error while Killing CM process on Agent Service Shutdown " + ex.Message);
            }
        }

        /// <summary>
        /// Picks the version that LC rows fall back to: the SII registry value when SII is
        /// configured and its key exists, otherwise the installed program's version when CM is
        /// detected, otherwise null. For example, with SII configured, the key missing and CM
        /// detected, the installed program's version is returned.
        /// </summary>
        private string GetVersion()
        {
            string siiVersion = null;
            if (_sIIAccessor.IsSiiConfigured)
            {

                using (RegistryKey siiKey = Registry.LocalMachine.OpenSubKey(siiRegKey))
                    if (siiKey != null)
                    {
                        // Returning from inside the using block still disposes the registry key.
                        return siiKey.GetValue("Version").ToString();
                    }
            }
            if (_cmConfigurationManager.IsCmSystemDetected)
            {
                // When no program named "Chromeleon" is found, the version stays null.
                siiVersion = _installedSoftwareManager.CollectBrimerelInstalledPrograms()
                ?.InstalledBrimerelPrograms.Find(m => m.SoftwareName == "Chromeleon")?.Version;
            }
            return siiVersion;
        }

        /// <summary>
        /// Turns every module of every instrument into one configuration row, then hands the rows
        /// to the MS and LC update paths and, with a token, sends service contact info.
        /// </summary>
        private void e_OnCmSiiConfigurationReceived(object sender, List<ChromeleonInstrument> cmSiiInstConfigs)
        {
            // Guards against overlap: a list that arrives while another is being processed is
            // skipped completely, not merged.
            if (_isRunning)
            {
                _progressNotifier.RaiseNotifyLogOnly(eventSource, "CM detection logic already running");
                return;
            }

            // With neither CM nor SII detected, the incoming list is ignored and nothing is read
            // or written.
            if (!_cmConfigurationManager.IsCmSystemDetected && !_sIIAccessor.IsSiiConfigured)
            {
                _progressNotifier.RaiseNotifyLogOnly(eventSource, $"CM Detected : {_cmConfigurationManager.IsCmSystemDetected}, SII Detected : {_sIIAccessor.IsSiiConfigured}. Not executing logic, Returning from  e_OnCmSiiConfigurationReceived");
                return;
            }

            try
            {
                if (!_isRunning)
                {
                    _isRunning = true;
                    List<LocalInstrumentConfiguration> listOfConfiguredMs = new List<LocalInstrumentConfiguration>();
                    List<LocalInstrumentConfiguration> listOfLocalInstrumentConfigurationEntitySii = new List<LocalInstrumentConfiguration>();
                    // Read once per event and used as the driver version for every LC module that
                    // reports no driver version of its own.
                    var siiVersion = GetVersion();
                    foreach (var chromeleonInstrument in cmSiiInstConfigs)
                    {
                        foreach (var module in chromeleonInstrument.Modules)
                        {
                            // Contains is an ordinal, case-sensitive substring test, so any module
                            // name containing the capitals "MS" anywhere, such as "XMS-1", takes
                            // the MS branch, while "ms detector" does not.
                            if (module.ModuleName.Contains("Mass Spectrographic") || module.ModuleName.Contains("MS") || module.ModuleName.Contains("Mass"))
                            {
                                String localInstConfigTypeMs = "MS";
                                // The MS key is built from the type "MS" and the model number, and
                                // the model number also serves as the Id.
                                LocalInstrumentConfiguration configMS = new LocalInstrumentConfiguration
                                {
                                    ConfiguredInstrument = chromeleonInstrument.InstrumentName,
                                    InstKey = LocalInstrumentConfiguration.FormatKey(localInstConfigTypeMs, module?.ModelNo),
                                    Id = module?.ModelNo,
                                    InstrumentType = localInstConfigTypeMs,
                                    InstrumentTypeDisplay = "MS",
                                };

                                // The plugin is looked up by model number and type; Item1 holds
                                // the system info and Item2 a message that is used when no info
                                // comes back.
                                var msDeviceMetadata = PluginLoader.Instance.RequestInstrumentSystemInfo(module?.ModelNo, localInstConfigTypeMs);
                                if (msDeviceMetadata.Item1 != null)
                                {
                                    var instanceSystemInfo = msDeviceMetadata.Item1;
                                    configMS.FirmwareVersion = instanceSystemInfo?.FirmwareVersion;
                                    configMS.DriverVersion = instanceSystemInfo?.DriverVersion;
                                    // Blank serials are stored as an empty string rather than
                                    // null, which marks the row editable below.
                                    configMS.SerialNumber = !string.IsNullOrWhiteSpace(instanceSystemInfo?.SerialNumber)
                                        ? instanceSystemInfo?.SerialNumber : "";
                                    configMS.ModelId = instanceSystemInfo?.ModelId;
                                    configMS.ModelName = instanceSystemInfo?.ModelName;
                                    configMS.Type = instanceSystemInfo?.Type;
                                    configMS.Description = instanceSystemInfo?.Description;
                                    configMS.SIIModule = instanceSystemInfo?.Module;
                                    // Uses the friendly description when it yields non-blank text,
                                    // otherwise falls back to the model name.
                                    configMS.InstrumentNameDisplay = !string.IsNullOrWhiteSpace(FriendlyDisplay.GetInstrumentDescriptionDisplay(instanceSystemInfo?.Description)) ? FriendlyDisplay.GetInstrumentDescriptionDisplay(instanceSystemInfo?.Description) : instanceSystemInfo?.ModelName;
                                    _progressNotifier.RaiseNotifyLogOnly(eventSource, "Fetched metadata for " + module?.ModelNo + ": Serial number " + configMS?.SerialNumber + ", instrumentNameDisplay " + configMS?.InstrumentNameDisplay);
                                }
                                else
                                {
                                    // The row is still added, with only name, key, Id and type
                                    // set, so that the change manager sees the module.
                                    _progressNotifier.RaiseNotify(eventSource, "Unable to get metadata for MS configured inside CM: " + msDeviceMetadata?.Item2);
                                }

                                // A row is editable exactly when it has no serial number.
                                configMS.IsEditable = string.IsNullOrWhiteSpace(configMS?.SerialNumber) ? true : false;
                                listOfConfiguredMs.Add(configMS);
                            }
                            else
                            {
                                // Every module that fails the MS name test becomes an LC row.
                                LocalInstrumentConfiguration configSii = new LocalInstrumentConfiguration
                                {
                                    ConfiguredInstrument = chromeleonInstrument?.InstrumentName,
                                    InstrumentType = "LC",
                                };
                                // Unlike MS rows, the LC key uses the module name, not the model
                                // number.
                                configSii.InstKey = LocalInstrumentConfiguration.FormatKey("LC", module?.ModuleName);
                                // Every LC row carries this same Id; the update paths use it to
                                // separate LC rows from MS rows in the local table.
                                configSii.Id = "SiiXcalibur";
                                configSii.InstrumentTypeDisplay = FriendlyDisplay.GetSiiTypeWhenUnkown("Unknown", module?.ModuleName) + " {" + module?.ModelNo + "}";
                                configSii.InstrumentNameDisplay = "Brimerel SII";
                                // The module's own driver version wins; otherwise the value from
                                // GetVersion is used, which can be null.
                                configSii.DriverVersion = !string.IsNullOrWhiteSpace(module?.DriverVersion) ? module?.DriverVersion : siiVersion;
                                configSii.SerialNumber = module?.SerialNo;
                                configSii.Type = FriendlyDisplay.GetSiiTypeWhenUnkown("Unknown", module?.ModuleName);
                                configSii.Description = module?.ModelNo;
                                configSii.SIIModule = module?.ModelNo;
                                // Editable only when the module reports no serial number.
                                configSii.IsEditable = !string.IsNullOrWhiteSpace(module?.SerialNo) ? false : true;
                                listOfLocalInstrumentConfigurationEntitySii.Add(configSii);
                                // LC rows are also added to the MS list so that the MS change
                                // check sees every module; the MS database write later filters
                                // them out by the SII display name set above.
                                listOfConfiguredMs.Add(configSii);
                            }
                        }
                    }
                    // MS runs before LC. The MS path returns early unless CM is detected, while
                    // the LC path runs whenever the gate above was passed.
                    UpdateMsConfigurationReceived(listOfConfiguredMs);
                    UpdateLcConfigurationReceived(listOfLocalInstrumentConfigurationEntitySii);

                    // Contact info is sent only when agent settings hold a token.
                    if (ICAgentSettingsInstance.HasToken())
                    {
                        _serviceContactInfoManager.SendServiceContactInfoToSignatureDB();
                    }
                    // Cleared here on success and in the catch on failure, so one failed run
                    // doesn't block later events.
                    _isRunning = false;
                }
            }
            catch (Exception ex)
            {
                _isRunning = false;
                _progressNotifier.RaiseNotifyLogOnly(eventSource, "Exception thrown " + ex.Message);
            }
        }

        /// <summary>
        /// Finds MS changes against stored rows and, only when there are changes, merges stored
        /// values, validates serials and rewrites the local table; the change list goes to the
        /// cloud in every case.
        /// </summary>
        private void UpdateMsConfigurationReceived(List<LocalInstrumentConfiguration> currentlyConfiguredMs)
        {
            //Call when CM System is detected only
            if (!_cmConfigurationManager.IsCmSystemDetected)
            {
                _progressNotifier.RaiseNotifyLogOnly(eventSource, "CM System not detected, not executing CM-MS logic");
                return;
            }

            try
            {
                // The returned change count decides whether the local table is rewritten below.
                var lstWithConfigChanges = _instrumentConfigurationChangeManager.UpdateCurrentConfiguredInstruments(currentlyConfiguredMs);
                _progressNotifier.RaiseNotifyLogOnly(eventSource, $"CM UpdateMsConfigurationReceived changed list count {lstWithConfigChanges.Count}");

                // Stored rows are read before the rewrite so that their serials and service
                // providers can be carried into the new rows.
                var storedConfigurations = _localAgentDb.LocalInstrumentConfigurationDal.Get();
                if (lstWithConfigChanges.Count > 0)
                {
                    // read database again to check if collected from Adapt and add to currentlyconfigs to keep service provider values and missing serial numbers
                    foreach (var item in currentlyConfiguredMs)
                    {
                        // Matching is by display name and type. Equals is called on the stored
                        // value, so a stored row with a null InstrumentNameDisplay or
                        // InstrumentType throws and ends this update. SII rows all share one
                        // display name and type; UpdateLcConfigurationReceived matches them by
                        // module instead.
                        var res = storedConfigurations.Find(i => i.Id != "SiiXcalibur" && (i.InstrumentNameDisplay.Equals(item?.InstrumentNameDisplay) && i.InstrumentType.Equals(item?.InstrumentType)));
                        if (res != null)
                        {
                            // A stored serial fills in only a blank current serial, but the
                            // service provider is always taken from the stored row, even when it
                            // is null there.
                            if (string.IsNullOrWhiteSpace(item?.SerialNumber))
                                item.SerialNumber = res?.SerialNumber;

                            item.ServiceProvider = res?.ServiceProvider;
                        }
                    }

                    if (ICAgentSettingsInstance.HasToken())
                    {
                        var validateSerialnumberMsResp = _validateInstrumentSerialNumberManager.ValidateSerialNumber(currentlyConfiguredMs, false);

                        var updatedMS = validateSerialnumberMsResp.Item1;
                        var snError = validateSerialnumberMsResp.Item2;

                        if (!string.IsNullOrWhiteSpace(snError))
                        {
                            _progressNotifier.RaiseNotify(eventSource, "Received Error on SN Validation : " + snError);
                        }

                        // A null result leaves the merged list unchanged, so rows are still
                        // written with their carried-over values.
                        if (updatedMS != null)
                        {
                            currentlyConfiguredMs = updatedMS;
                        }
                    }

                    // Update local database with latest new list since after list maintenance the new MS details wont reflect in the local database changes
                    // but has to be added as the MS serial number may be required during earlier runs to maintain instrument order
                    // Except SII serial number to deal with skips and deletions
                    var listMs = currentlyConfiguredMs.FindAll(m => (!string.IsNullOrWhiteSpace(m.InstrumentNameDisplay)) && (!m.InstrumentNameDisplay.Equals("Brimerel SII")));
                    // Writes the filtered MS rows while passing the shared LC Id; the LC rows are
                    // written by UpdateLcConfigurationReceived instead.
                    _localAgentDb.LocalInstrumentConfigurationDal.DeleteAndInsertInstrumentExceptId(listMs, "SiiXcalibur");

                    // Listeners receive a fresh read of the whole table after the rewrite, not
                    // only the MS rows.
                    _progressNotifier.RaiseNotifyInstConfigChangedEvent(_localAgentDb.LocalInstrumentConfigurationDal.Get());
                }
                // Runs even when nothing changed, in which case the list passed is empty.
                _updateInstrumentConfiguredToCloud.UpdateInstConfigAndLogbookEntry(lstWithConfigChanges);
            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotifyLogOnly(eventSource, "Exception : " + ex.Message);
            }
        }

        /// <summary>
        /// Handles only the rows that carry the shared Id "SiiXcalibur". It has no CM gate of its
        /// own, so it runs whenever the handler passed its CM-or-SII check.
        /// </summary>
        private void UpdateLcConfigurationReceived(List<LocalInstrumentConfiguration> currentlyConfiguredLc)
        {
            // Stored LC rows are loaded before the change check and the rewrite so that their
            // values can be carried over.
            var storedInDbLc = _localAgentDb.LocalInstrumentConfigurationDal.GetInstrumentId("SiiXcalibur");
            var lstWithConfigChanges = _instrumentConfigurationChangeManager.CheckInstrumentConfigurationChangesForSiiLatest(currentlyConfiguredLc);
            _progressNotifier.RaiseNotifyLogOnly(eventSource, $"CM UpdateLcConfigurationReceived changed list count {lstWithConfigChanges.Count}");

            if (lstWithConfigChanges.Count > 0)
            {
                // read database again to check if collected from adapt and add to currentlyconfigs to keep service provider values and missing serial numbers
                foreach (var item in currentlyConfiguredLc)
                {
                    // Matches by module and type. For example, a stored row with module "A" and
                    // type "Pump" supplies values to a current row with the same module and type,
                    // but not to one whose module is "B".
                    var res = storedInDbLc.Find(i => (i.SIIModule.Equals(item?.SIIModule) && i.Type.Equals(item?.Type)));
                    if (res != null)
                    {
                        if (string.IsNullOrWhiteSpace(item.SerialNumber))
                            item.SerialNumber = res?.SerialNumber;

                        item.ServiceProvider = res?.ServiceProvider;
                    }
                }

                if (ICAgentSettingsInstance.HasToken())
                {
                    // Uses the validation manager's SII method, not the ValidateSiiSerialNumber
                    // method of this class.
                    var validateSerialnumberSiiResp = _validateInstrumentSerialNumberManager.ValidateSiiSerialNumber(currentlyConfiguredLc);

                    var updatedLC = validateSerialnumberSiiResp.Item1;
                    var snSiiError = validateSerialnumberSiiResp.Item2;

                    if (!string.IsNullOrWhiteSpace(snSiiError))
                    {
                        _progressNotifier.RaiseNotify(eventSource, "Received Error on SII SN Validation : " + snSiiError);
                    }

                    if (updatedLC != null)
                    {
                        currentlyConfiguredLc = updatedLC;
                    }
                }

                // Replaces the stored rows that have the shared LC Id with the current LC list.
                _localAgentDb.LocalInstrumentConfigurationDal.DeleteAndInsertInstrumentById(currentlyConfiguredLc, "SiiXcalibur");
                _progressNotifier.RaiseNotifyInstConfigChangedEvent(_localAgentDb.LocalInstrumentConfigurationDal.Get());
            }
            // As in the MS path, this is called even when the change list is empty.
            _updateInstrumentConfiguredToCloud.UpdateInstConfigAndLogbookEntry(lstWithConfigChanges);

            InstrumentConfiguration = null;  // reset for next scan
        }

        /// <summary>
        /// Sends one gateway request that pairs each row's SII module with its serial, then fills
        /// in inventory fields on the same row objects, so the caller's list is changed in place. A
        /// gateway failure returns a null list with the error; an exception returns the list as it
        /// stands with the exception message.
        /// </summary>
        public (List<LocalInstrumentConfiguration>, string) ValidateSiiSerialNumber(List<LocalInstrumentConfiguration> instConfigs)
        {
            try
            {
                var inventoryTableList = new List<InventoryTableModel>();
                foreach (var inst in instConfigs)
                {
                    inventoryTableList.Add(new InventoryTableModel
                    {
                        productModel = inst?.SIIModule,
                        instrumentSerialNumber = inst?.SerialNumber
                    });
                }
                var res = _adaptGwClient.ValidateSerialNumber(inventoryTableList);
                _progressNotifier.RaiseNotifyLogOnly("Acquisition", $"ValidateSiiSerialNumber : Success : {res?.IsSuccess}");

                if (!res.IsSuccess)
                {
                    _progressNotifier.RaiseNotify(eventSource, $"Validate SII Serial Number Success: {res.IsSuccess}, Error : {res?.Error}");
                    return (null, "Error : " + res.Error);
                }

                foreach (var inst in instConfigs)
                {
                    // Rows without a serial are marked as not found and skip the lookup.
                    if (inst != null)
                        if (string.IsNullOrWhiteSpace(inst.SerialNumber))
                        {
                            inst.SerialNumberFound = false;
                            continue;
                        }

                    // Takes the first result whose reported model and serial both equal the row's
                    // module and serial, using case-sensitive string equality; results missing
                    // either value never match.
                    var materialTargetResponse = res?.Result?.Find(m =>
                    {
                        if (!string.IsNullOrWhiteSpace(m.InventoryTarget.ReportedProductModel))
                            if (m.InventoryTarget.ReportedProductModel.Equals(inst?.SIIModule))
                                if (!string.IsNullOrWhiteSpace(m.InventoryTarget.SerialNumber))
                                    return m.InventoryTarget.SerialNumber.Equals(inst?.SerialNumber);

                        return false;
                    });
                    // When no result matches, SerialNumberFound keeps whatever value it had
                    // before.
                    if (materialTargetResponse != null)
                    {
                        if (materialTargetResponse.InventoryRecordFound)
                        {
                            inst.ProductFamily = materialTargetResponse.InventoryTarget?.ProductFamily;
                            inst.MaterialId = materialTargetResponse.InventoryTarget?.MaterialNumber;
                            // The warranty expiry comes from ValidateWarrantyDate, so an extended
                            // end date takes priority over the standard one.
                            inst.WarrantyExpirationDate = ValidateWarrantyDate(materialTargetResponse.InventoryTarget?.WarrantyEndDate, materialTargetResponse.InventoryTarget?.ExtendedWarrantyEndDate);
                            inst.SerialNumberFound = materialTargetResponse.InventoryRecordFound;
                        }
                        else
                        {
                            inst.SerialNumberFound = materialTargetResponse.InventoryRecordFound;
                        }
                    }
                }
                return (instConfigs, null);
            }
            catch (Exception ex)
            {
                return (instConfigs, "Exception while validating Serial Number : " + ex.Message);
            }
        }

        /// <summary>
        /// Prefers the extended date, falls back to the standard date and returns DateTime.MinValue
        /// when both are blank. Convert.ToDateTime parses with the current culture and throws
        /// FormatException on text it can't parse.
        /// </summary>
        public DateTime ValidateWarrantyDate(string warrantyDateTime, string extendedWarrantyDateTime)
        {
            if (string.IsNullOrWhiteSpace(extendedWarrantyDateTime))
            {
                if (string.IsNullOrWhiteSpace(warrantyDateTime)) return DateTime.MinValue;

                return Convert.ToDateTime(warrantyDateTime);
            }
            return Convert.ToDateTime(extendedWarrantyDateTime);
        }

        /// <summary>
        /// Check for changes in existing configured instruments
        /// 1. Instrument Added => SiiModule from List new doesnt exists in SiiModule from List Old
        /// 2. Instrument Removed => If compared with old configured for each if SiimModule exists in list old doesnt exists in list new =>marked as instrument removed
        /// 3. Instrument replaced => Instruments where type and key match but sii module doesnt
        /// </summary>
        private List<InstConfigurationChange> CheckInstrumentConfigurationChangesForSiiLatest(List<LocalInstrumentConfiguration> currentInstConfigSiiLatest)
        {
            // Holds the serials of replaced stored rows, so a current row with the same serial is
            // not reported again as an addition.
            List<String> skipSII = new List<String>();
            List<InstConfigurationChange> instrumentChanges = new List<InstConfigurationChange>();
            var previouslyConfiguredDuringBootstrap = _localAgentDb.LocalInstrumentConfigurationDal.GetInstrumentId("SiiXcalibur");

            foreach (LocalInstrumentConfiguration previous in previouslyConfiguredDuringBootstrap)
            {
                if (previous.DriverVersion != null &&
                    new Version(previous.DriverVersion).CompareTo(new Version("1.4")) >= 0)
                {
                    bool ifSiiSkipped = false;
                    if (previous.SIIModule != null)
                    {
                        //// SiiModel Changed => Replaced
                        LocalInstrumentConfiguration changedSii =
                        currentInstConfigSiiLatest.FirstOrDefault(m => previous.Type == m.Type
                                                                        && previous.InstKey == m.InstKey
                                                                        && previous.SIIModule != m.SIIModule);

                        if (changedSii != null)
                        {
                            instrumentChanges.Add(changedSii.ToChanged(InstrumentChangeType.InstrumentConfigurationChanged));
                            // For example, a stored row (Pump, key K, module A, serial S) and a
                            // current row (Pump, K, module B, serial S) give one replaced entry
                            // built from the current row, and S added here stops module B from
                            // also being reported as added.
                            skipSII.Add(previous.SerialNumber);
                            ifSiiSkipped = true;
                        }
                    }

                    //// Instrument Removed => SiiModel from List old doesnt exists in SiiModel from List new
                    if (!ifSiiSkipped && currentInstConfigSiiLatest.FirstOrDefault(m => (m.Type == previous.Type
                    && previous.SIIModule == m.SIIModule && previous.Description == m.Description)) == null)
                    {
                        instrumentChanges.Add(previous.ToChanged(InstrumentChangeType.InstrumentConfigurationChangedRemoveConfiguration));
                    }
                }
            }

            // A current row counts as added when no stored row matches it on Type, SIIModule and
            // Description and its serial is not in the skip list.
            currentInstConfigSiiLatest.ForEach(item =>
            {
                //// Instrument Added => SiiModel from List new doesnt exists in SiiModel from List Old
                if (previouslyConfiguredDuringBootstrap.FirstOrDefault(m => (m.Type == item.Type
                    && item.SIIModule == m.SIIModule && item.Description == m.Description)) == null)
                {
                    if (!skipSII.Contains(item.SerialNumber))
                        instrumentChanges.Add(item.ToChanged(InstrumentChangeType.InstrumentConfigurationChangedAdd));
                }
            });

            return instrumentChanges;
        }
    }
}
