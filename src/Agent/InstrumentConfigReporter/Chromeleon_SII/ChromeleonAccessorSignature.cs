/*
 * Watches an instrument list file and an SII configuration file, and turns them into
 * ChromeleonInstrument objects with their modules. The constructor creates the watchers through
 * Initialize where their folders exist, but they raise no events until InitializeSiiCmWatcher or
 * SiiRegistryWatcherChanged subscribes and enables them. Watcher events, registry changes and
 * LoadConfiguration all end in LoadConfiguredDevices. It reads the instrument list, narrows it to
 * the instrument the SII configuration names, fills modules from each instrument's declaration
 * file and publishes the result through OnCmSiiConfigurationReceived. LastUpdate spaces out
 * watcher events, and _isRunning keeps loads from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using Brimerel.Adapt.Signature.Contracts.Signature;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.SqLite;

namespace Agent.InstrumentConfigReporter.Chromeleon_SII
{
    public class ChromeleonAccessorSignature : IChromeleonAccessorSignature
    {
        private static string CMInstrumentConfigurationPath = @"C:\ProgramData\Mivotor\Chromeleon\Instruments";
        private static string CMInstrumentListFilename = "InstrumentList.json";
        private static string CMInstrumentDeclarationFilename = "declaration.json";

        private bool isSIIConfigured = false;

        private string InstrumentsPath { get; set; }
        private string InstrumentListFilename { get; set; }
        private string DeclarationFilename { get; set; }
        private FileSystemWatcher InstrumentListWatcher { get; set; }
        private FileSystemWatcher SiiConfigurationWatcher { get; set; }
        private FileSystemEventHandler WatcherAction { get; set; }
        /// <summary>
        /// Time the last watcher event was accepted; it starts at DateTime.MinValue so the first
        /// event always passes the 15-second check.
        /// </summary>
        private DateTime LastUpdate { get; set; }

        private readonly IChromeleonDeclaration _chromeleonDeclaration;
        private readonly ISIIAccessor _sIIAccessor;

        //Progress notifier
        private readonly IProgressNotifier _progressNotifier;
        private const string eventSource = "ChromeleonAccessorSignature";
        /// <summary>
        /// True while one call to LoadConfiguredDevices holds the reentrancy guard; it is set under
        /// _loadLock.
        /// </summary>
        bool _isRunning;
        private readonly object _loadLock = new object();
        private readonly ILocalAgentDb _localAgentDb;
        /// <summary>
        /// Raised with the instrument list after each load that completes, with an empty list when
        /// the list file is missing or empty; not raised when the guard rejects a call or the load
        /// ends in an exception.
        /// </summary>
        public event EventHandler<List<ChromeleonInstrument>> OnCmSiiConfigurationReceived;

        /// <summary>
        /// The chained constructor, and so Initialize, runs before the dependencies below are
        /// assigned, which works because Initialize uses none of them.
        /// </summary>
        public ChromeleonAccessorSignature(IChromeleonDeclaration chromeleonDeclaration,
                                           ISIIAccessor sIIAccessor,
                                           IProgressNotifier progressNotifier,
                                           ILocalAgentDb localAgentDb) :
            this(CMInstrumentConfigurationPath, CMInstrumentListFilename, CMInstrumentDeclarationFilename)
        {
            _chromeleonDeclaration = chromeleonDeclaration;
            _sIIAccessor = sIIAccessor;
            _progressNotifier = progressNotifier;
            _localAgentDb = localAgentDb;
        }

        /// <summary>
        /// The given folder and file names are the ones Initialize watches and LoadConfiguredDevices
        /// reads.
        /// </summary>
        public ChromeleonAccessorSignature(string instrumentsPath, string instrumentListFilename, string declarationFilename)
        {
            InstrumentsPath = instrumentsPath;
            InstrumentListFilename = instrumentListFilename;
            DeclarationFilename = declarationFilename;
            LastUpdate = DateTime.MinValue;
            Initialize();
        }


        #region
        public void Initialize()
        {
            // A watcher is created only if its folder exists now, otherwise the property stays
            // null, and each later use checks for null. Path and Filter are set here, but no
            // handler is attached and events stay off.
            if (Directory.Exists(InstrumentsPath))
            {
                InstrumentListWatcher = new FileSystemWatcher();
                InstrumentListWatcher.Path = InstrumentsPath;
                InstrumentListWatcher.Filter = InstrumentListFilename;
            }

            if (Directory.Exists(@"C:\ProgramData\Brimerel\SiiApplication\Xcalibur"))
            {
                SiiConfigurationWatcher = new FileSystemWatcher();
                SiiConfigurationWatcher.Path = @"C:\ProgramData\Brimerel\SiiApplication\Xcalibur";
                SiiConfigurationWatcher.Filter = "configuration.xml";
            }
        }

        /// <summary>
        /// Re-reads the registry flag; when SII is configured, it creates the configuration watcher
        /// if its folder has appeared since Initialize, then attaches the handler and enables
        /// events.
        /// </summary>
        public void SiiRegistryWatcherChanged()
        {
            _sIIAccessor.RefreshSiiConfigured();
            _progressNotifier?.RaiseNotifyLogOnly(eventSource, $"SiiRegistryWatcherChanged : SIIConfigured : {_sIIAccessor.IsSiiConfigured}");

            if (_sIIAccessor.IsSiiConfigured)
            {
                if ((SiiConfigurationWatcher == null) &&
                      Directory.Exists(@"C:\ProgramData\Brimerel\SiiApplication\Xcalibur"))
                {
                    SiiConfigurationWatcher = new FileSystemWatcher();
                    SiiConfigurationWatcher.Path = @"C:\ProgramData\Brimerel\SiiApplication\Xcalibur";
                    SiiConfigurationWatcher.Filter = "configuration.xml";
                    // Removing before adding keeps a single subscription however often this runs.
                    SiiConfigurationWatcher.Changed -= WatcherChangedOrCreated;
                    SiiConfigurationWatcher.Changed += WatcherChangedOrCreated;
                    SiiConfigurationWatcher.EnableRaisingEvents = true;
                }
                else if (SiiConfigurationWatcher != null)
                {
                    SiiConfigurationWatcher.Changed -= WatcherChangedOrCreated;
                    SiiConfigurationWatcher.Changed += WatcherChangedOrCreated;
                    SiiConfigurationWatcher.EnableRaisingEvents = true;
                }
            }
            // The reload runs whether or not SII is configured, and blocks for the 20-second wait
            // inside unless another load is already running.
            LoadConfiguredDevices(true);
        }

        [ExcludeFromCodeCoverage]
        public void InitializeSiiCmWatcher()
        {
            // Subscribes and enables each watcher that exists; an exception is logged and
            // swallowed, leaving any watcher not yet reached disabled.
            try
            {
                if (InstrumentListWatcher != null)
                {
                    InstrumentListWatcher.Changed -= WatcherChangedOrCreated;
                    InstrumentListWatcher.Changed += WatcherChangedOrCreated;
                    InstrumentListWatcher.EnableRaisingEvents = true;
                }
                if (SiiConfigurationWatcher != null)
                {
                    SiiConfigurationWatcher.Changed -= WatcherChangedOrCreated;
                    SiiConfigurationWatcher.Changed += WatcherChangedOrCreated;
                    SiiConfigurationWatcher.EnableRaisingEvents = true;
                }
            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotifyLogOnly(eventSource, "Exception from InitializeSiiCmWatcher " + ex.Message);
            }
        }

        [ExcludeFromCodeCoverage]
        private void WatcherChangedOrCreated(object sender, FileSystemEventArgs e)
        {
            // With LastUpdate at t=0 s, an event at t=10 s is dropped and one at t=16 s goes
            // through; one file write can raise several Changed events, and this collapses them
            // into one load.
            if ((DateTime.Now - LastUpdate).TotalSeconds < 15)
            {
                // Ensure only one event fires in 15 second interval
                return;
            }
            LastUpdate = DateTime.Now;
            if (InstrumentListWatcher != null)
            {
                // Both watchers are off during the load, so writes made while loading raise no
                // further events; they are switched back on once the load returns.
                InstrumentListWatcher.EnableRaisingEvents = false;
            }

            if (SiiConfigurationWatcher != null)
            {
                SiiConfigurationWatcher.EnableRaisingEvents = false;
            }

            LoadConfiguredDevices(true);
            if (InstrumentListWatcher != null)
            {
                InstrumentListWatcher.EnableRaisingEvents = true;
            }

            if (SiiConfigurationWatcher != null)
            {
                SiiConfigurationWatcher.EnableRaisingEvents = true;
            }
        }

        [ExcludeFromCodeCoverage]
        public void LoadConfiguration()
        {
            // Tries at most four loads, waiting 3 seconds before each, until one returns an
            // instrument; the list starts empty so the first attempt always runs, and the log
            // counts from 0. A call rejected by the guard returns an empty list and counts as a
            // failed attempt. The result itself is discarded; listeners get it through
            // OnCmSiiConfigurationReceived.
            int times = 0;
            var modules = new List<ChromeleonInstrument>();
            while ((modules == null || modules.Count == 0) && (times < 4))
            {
                _progressNotifier.RaiseNotifyLogOnly(eventSource, $"No devices configured trying for the {times} time");
                Thread.Sleep(3000);
                modules = LoadConfiguredDevices();
                times++;
            }
        }

        public List<ChromeleonInstrument> LoadConfiguredDevices(bool isTriggeredFromWatcher = false)
        {
            var instrumentsList = new List<ChromeleonInstrument>();
            var holdsGuard = false;
            try
            {
                // Acts as a simple reentrancy guard: a call made while another load is running
                // returns an empty list at once. The flag is checked and set under a lock, so two
                // threads cannot pass it together.
                lock (_loadLock)
                {
                    holdsGuard = !_isRunning;
                    _isRunning = true;
                }
                if (holdsGuard)
                {
                    Thread.Sleep(20000); // Wait for sometime so that agent gets a positive registry query update
                    _progressNotifier.RaiseNotifyLogOnly(eventSource, $"LoadConfiguredDevices : isTriggeredFromWatcher : {isTriggeredFromWatcher}");

                    // An empty name means no SII instrument is configured, and then every
                    // instrument in the list is loaded.
                    var configuredInstrument = _sIIAccessor.ReadConfiguredInstrument();

                    // The list file holds a JSON array of instrument names, and each name is also
                    // a subfolder of InstrumentsPath holding the declaration file.
                    var instrumentListJsonPath = $"{InstrumentsPath}\\{InstrumentListFilename}";
                    if (!File.Exists(instrumentListJsonPath))
                    {
                        OnCmSiiConfigurationReceived?.Invoke(this, instrumentsList);
                        return instrumentsList;
                    }

                    IList<string> configuredInstrumentsFromCm = null;
                    var isFileLocked = false;
                    // An IOException, such as another process holding the file open, repeats the
                    // read at once until it succeeds; other exceptions, such as invalid JSON, go
                    // to the catch below.
                    do
                    {
                        try
                        {
                            configuredInstrumentsFromCm = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(instrumentListJsonPath));
                            isFileLocked = false;
                        }
                        catch (IOException)
                        {
                            isFileLocked = true;
                        }
                    } while (isFileLocked);

                    if (configuredInstrumentsFromCm == null || configuredInstrumentsFromCm.Count == 0)
                    {
                        OnCmSiiConfigurationReceived?.Invoke(this, instrumentsList);
                        return instrumentsList;
                    }

                    // Matching ignores case: with the list LC1, LC2 and configured name lc2, only
                    // LC2 is built.
                    foreach (var device in configuredInstrumentsFromCm)
                    {
                        if (string.IsNullOrEmpty(configuredInstrument) || configuredInstrument.Equals(device, StringComparison.InvariantCultureIgnoreCase))
                        {
                            // _chromeleonDeclaration is shared and ReadFile replaces its Modules,
                            // so the module loop must follow this call for the same device. If a
                            // declaration file cannot be read, the whole load ends in the catch
                            // and returns the instruments gathered so far.
                            _chromeleonDeclaration.ReadFile(
                               $"{InstrumentsPath}\\{device}\\Signatures\\{DeclarationFilename}");
                            var instrument = new ChromeleonInstrument(device);

                            if (device != null)
                            {
                                instrumentsList.Add(instrument);
                            }

                            foreach (DeclarationComponentItem module in _chromeleonDeclaration?.Modules)
                            {
                                ChromeleonModule chlModule = new ChromeleonModule(module.Label);
                                chlModule.ModelNo = module?.Model;
                                chlModule.SerialNo = module?.Serial;
                                chlModule.MaterialId = module?.MaterialID;
                                chlModule.DriverVersion = module?.Version;
                                instrument.Modules.Add(chlModule);
                            }
                        }
                    }
                    OnCmSiiConfigurationReceived?.Invoke(this, instrumentsList);
                    _progressNotifier.RaiseNotifyLogOnly(eventSource, $"OnCmSiiConfigurationReceived invoked : {instrumentsList?.Count}");
                    _isRunning = false;
                    return instrumentsList;
                }
                return instrumentsList;
            }
            catch (Exception ex)
            {
                _isRunning = false;
                _progressNotifier.RaiseNotifyLogOnly(eventSource, "Exception while loading CM configuration " + ex.Message);
                return instrumentsList;
            }
            finally
            {
                // The call that set the guard clears it on every exit path, including the early
                // returns; a rejected call leaves it to the running one.
                if (holdsGuard)
                {
                    _isRunning = false;
                }
            }
        }
        #endregion
    }
}
