/*
 * Exercises the agent's Chromeleon and SII handling end to end inside a TestEnvironment, which
 * supplies the registry keys, files, log text and recorded cloud calls that the assertions read.
 * Helpers write the files the monitor would produce (instrument list, SII configuration,
 * per-instrument declarations), create registry keys and build the program's Autofac container in
 * start order. Receive feeds instruments straight to the scan's handler by pulling the accessor's
 * private event delegate out through reflection. Each test then checks the stored configuration
 * rows, the log or the cloud requests; several rely on a container built in a fixed order:
 * database, registration, settings, detection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Agent.InstrumentConfigReporter.Chromeleon_SII;
using Autofac;
using Dapper;
using Brimerel.Adapt.Signature.Contracts.Model;
using Brimerel.Adapt.Signature.Contracts.Signature;
using Brimerel.Agent.InstrumentConfigReporter.ChromeleonManager;
using Brimerel.Agent.InstrumentConfigReporter.Dal.AppConfig;
using Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.ConfiguredInstruments;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Host;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.ApiClient;
using Newtonsoft.Json;
using Xunit;

namespace Agent.InstrumentConfigReporter.Tests
{
    /// <summary>
    /// Chromeleon and SII: the configuration scan, its watchers, the status heartbeat, the monitor
    /// process and SII detection. Chromeleon's monitor writes the files read here; the tests write
    /// them instead.
    /// </summary>
    public class ChromeleonTests
    {
        /// <summary>
        /// Creating this key alone is enough for Chromeleon to be detected: the tests that create
        /// only it still get rows stored and status sent.
        /// </summary>
        private const string ChromeleonKey = @"SOFTWARE\Wow6432Node\Dionex\Chromeleon\7";
        /// <summary>
        /// Ends in a backslash so a program's subkey name can be appended directly;
        /// InstallChromeleon adds its entry here.
        /// </summary>
        private const string UninstallKey = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";
        /// <summary>
        /// Its Version value becomes the driver version of modules that have none when SII is
        /// configured and Chromeleon is not installed.
        /// </summary>
        private const string SiiVersionKey = @"SOFTWARE\Wow6432Node\Finnigan\XCalibur\Devices\SiiXcalibur";
        /// <summary>
        /// The same path the ServiceController Status reads; its Status value sets the reported
        /// state, and deleting it makes that read throw.
        /// </summary>
        private const string ServiceKey = @"SYSTEM\CurrentControlSet\Services\ChromeleonInstrumentServer";
        /// <summary>
        /// Holds the instrument list and each instrument's Signatures\declaration.json.
        /// </summary>
        private const string InstrumentsFolder = @"C:\ProgramData\Mivotor\Chromeleon\Instruments";
        /// <summary>
        /// A process under this name is started to check that stopping the program neither kills
        /// nor starts the monitor.
        /// </summary>
        private const string MonitorName = "ChromeleonInstrumentConfigurationMonitor";
        /// <summary>
        /// An executable is placed at this path so that a start of the monitor would be possible
        /// and would show in the log.
        /// </summary>
        private const string MonitorExe = @"C:\Program Files\Brimerel\InstConnectAgent\InstrumentAgentService\CM-Monitor\ChromeleonInstrumentConfigurationMonitor.exe";

        /// <summary>
        /// Writes a file under its Windows path, which Mono takes as one file name. The code reads
        /// the watched files by that name but watches them inside the folder of that name, one file
        /// on Windows: those are written in the folder too, after.
        /// </summary>
        private static void WriteMonitorFile(string folder, string name, string text, bool watched = false)
        {
            // Callers that pass only the default write just this flat name; declarations are read
            // but not watched, so this copy is all they need.
            File.WriteAllText(folder + @"\" + name, text);
            if (watched)
            {
                // CreateDirectory leaves an existing folder as it is. The folder copy is written
                // second, so a watcher event it raises finds the copy that is read already
                // current.
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, name), text);
            }
        }

        private static void WriteInstrumentList(params string[] instruments)
        {
            // Serialises the names as a JSON array: ("LC-1", "LC-2") gives ["LC-1","LC-2"].
            WriteMonitorFile(InstrumentsFolder, "InstrumentList.json", JsonConvert.SerializeObject(instruments), true);
        }

        private static void WriteSiiConfiguration(string url)
        {
            // ReadConfiguredInstrument takes the last part of this Url value;
            // TheSiiInstrumentIsTheLastPartOfTheConfiguredUrl traces its cases.
            WriteMonitorFile(SIIAccessor.ConfigurationFilePath, SIIAccessor.ConfigurationFilename,
                $"<Configuration><Instrument><Url value=\"{url}\" /></Instrument></Configuration>", true);
        }

        private static void WriteDeclaration(string instrument, params DeclarationComponentItem[] declaring)
        {
            // The reader picks up facets of this declaration type and ignores other facets.
            var declaration = new DeclarationSignatureItem { Id = "declaration", Declaring = declaring.ToList() };
            var signature = new Signature { Id = "declaration-" + instrument, Provider = "Chromeleon", Facet = new List<Facet> { declaration } };
            // Not watched: a changed declaration is only read again when a list or SII change, or
            // a direct load, triggers a scan.
            WriteMonitorFile(InstrumentsFolder, instrument + @"\Signatures\declaration.json", JsonConvert.SerializeObject(new SignaturePacket { Graph = { signature } }));
        }

        private static DeclarationComponentItem Declared(string id, string label, string model, string serial = null, string version = null, params string[] components)
        {
            // MaterialID is derived from the model, so model "VH-P10" gives "VH-P10-M". Components
            // hold ids of other declared items, and items listed as a component are not reported
            // as top-level modules.
            return new DeclarationComponentItem { Id = id, Label = label, Model = model, Serial = serial, MaterialID = model + "-M", Version = version, Components = components.ToList() };
        }

        private static ChromeleonInstrument Instrument(string name, params ChromeleonModule[] modules)
        {
            return new ChromeleonInstrument(name) { Modules = modules.ToList() };
        }

        private static ChromeleonModule Module(string label, string model, string serial = null, string version = null)
        {
            // Serial and version left null let a module fall back to the version from the SII
            // registry key or the installed program.
            return new ChromeleonModule(label) { ModelNo = model, SerialNo = serial, DriverVersion = version };
        }

        /// <summary>Chromeleon's key and its entry among the installed programs.</summary>
        private static void InstallChromeleon(TestEnvironment env, string version = "7.3.2")
        {
            // The key marks Chromeleon as installed; the uninstall entry below only supplies its
            // version.
            env.CreateKey(ChromeleonKey);
            var program = env.CreateKey(UninstallKey + "Chromeleon7");
            program.SetValue("DisplayName", "Chromeleon");
            program.SetValue("Publisher", "Brimerel");
            // Modules without a version of their own report this one: in the start test the
            // autosampler gets "7.3.2" while the pump keeps its "1.5".
            program.SetValue("DisplayVersion", version);
        }

        private static void Register(IContainer container)
        {
            // Stores a device registration, which is what the tests mean by having a token. It
            // needs the database that InitializeInstance creates, so it has to follow that call.
            new LocalInstrumentRegistrationDal(container.Resolve<ILocalAgentDb>().SQLiteConnection)
                .EncryptAndInsert(new LocalInstrumentRegistration { DeviceId = "dev-1", MasterTokenUnencrypted = "t", PrivKeyUnencrypted = "k" });
        }

        /// <summary>The program's container on its database, settings loaded and systems detected, as at start.</summary>
        private static IContainer Container(bool registered = false)
        {
            // A new container each time, so every test gets its own singletons.
            var container = Program.BuildContainer();
            // Creates the database before any DAL or registration touches it.
            container.Resolve<ILocalAgentDb>().InitializeInstance();
            if (registered)
            {
                Register(container);
            }
            // Settings are loaded after registration so that the token is seen;
            // StatusIsSentOnlyForChromeleonWithCloudConnectAndAToken reloads them after Register
            // for the same reason.
            container.Resolve<AgentSettingsManager>().LoadSettings();
            // Reads the registry as it is at this moment; keys created afterwards take effect only
            // after another LoadSettings and DetectInstalledSystems.
            container.Resolve<ICMConfigurationManager>().DetectInstalledSystems();
            // Takes in the SII key's state at start.
            container.Resolve<ISIIAccessor>().RefreshSiiConfigured();
            return container;
        }

        /// <summary>
        /// Hands instruments to the scan's handler as the accessor does when it has read them,
        /// without its 20 second wait: the accessor raises its event.
        /// </summary>
        private static void Receive(IContainer container, params ChromeleonInstrument[] instruments)
        {
            // Must come first: the handler subscribes to the accessor's event here, and the field
            // read below holds only subscribed handlers.
            container.Resolve<ICmSiiIntrumentConfigurationResponse>().InitializeEvent();
            var accessor = container.Resolve<IChromeleonAccessorSignature>();
            // A field-like event keeps its delegate in a private field of the same name. Reading
            // it by reflection lets the test raise the event, which C# allows only inside the
            // declaring class.
            var received = (EventHandler<List<ChromeleonInstrument>>)typeof(ChromeleonAccessorSignature)
                .GetField(nameof(IChromeleonAccessorSignature.OnCmSiiConfigurationReceived), BindingFlags.Instance | BindingFlags.NonPublic).GetValue(accessor);
            // The delegate runs synchronously, so rows are stored by the time Receive returns and
            // the tests read them straight away.
            received(accessor, instruments.ToList());
        }

        private static List<LocalInstrumentConfiguration> Rows(IContainer container)
        {
            return container.Resolve<ILocalAgentDb>().LocalInstrumentConfigurationDal.Get();
        }

        private static int Count(string text, string part)
        {
            // Regex.Escape makes parts such as "changed list count 0" match literally; the result
            // counts non-overlapping occurrences.
            return Regex.Matches(text, Regex.Escape(part)).Count;
        }

        private static void WaitFor(Func<bool> condition, int seconds)
        {
            // Polls every 100 ms, so 5 seconds allows 50 checks. A timeout returns without an
            // error and leaves the failure to the assertion that follows.
            for (var i = 0; i < seconds * 10 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void StartReportsTheModulesOfTheSiiInstrument()
        {
            using (var env = new TestEnvironment())
            {
                InstallChromeleon(env);
                // Running makes the status timer's first tick report the service as connected.
                env.CreateKey(ServiceKey).SetValue("Status", "Running");
                // With the SII key present only the instrument named in the SII configuration,
                // LC-2, is scanned.
                env.CreateKey(SIIAccessor.siiConfiguredRegKey);
                WriteSiiConfiguration("http://localhost/ChromeleonLocal/Instruments/LC-2");
                // LC-1 has no declaration: reading it would end the scan.
                WriteInstrumentList("LC-1", "LC-2");
                WriteDeclaration("LC-2", Declared("pump", "Pump", "VH-P10", "P-100", "1.5", "pump-head"),
                    Declared("pump-head", "Pump Head", "PH-1"), Declared("as", "Autosampler", "VH-A10"));
                // Registers in a first container and disposes it, so Start finds the registration
                // in the database as a fresh start would.
                using (var container = Program.BuildContainer())
                {
                    container.Resolve<ILocalAgentDb>().InitializeInstance();
                    Register(container);
                }

                // A static that outlives containers; clearing it makes Start detect the systems
                // itself instead of reusing an earlier value.
                InstrumentConfigSystem.InstrumentSystemType = null;
                using (var container = Program.BuildContainer())
                {
                    Program.Start(container);
                    var rows = Rows(container);
                    // The pump head is a component of the pump, so only two rows; each InstKey is
                    // "LC:" plus the module's label.
                    Assert.Equal(new[] { "LC:Pump", "LC:Autosampler" }, rows.Select(r => r.InstKey));
                    Assert.All(rows, r => Assert.Equal(("SiiXcalibur", "LC", "LC-2"), (r.Id, r.InstrumentType, r.ConfiguredInstrument)));
                    // Autosampler becomes type "AS" and, with no version of its own, takes the
                    // installed version; no serial was declared for it.
                    Assert.Equal(new[] { ("Pump", "1.5", "P-100"), ("AS", "7.3.2", null) }, rows.Select(r => (r.Type, r.DriverVersion, r.SerialNumber)));
                    // The last cloud upload of the configured list; each entry shows its type and,
                    // in braces, its model.
                    var configured = env.CloudCalls("UpdateConfiguredInstruments").Last()["Request"]["Configured"];
                    Assert.Equal(new[] { "Pump {VH-P10}", "AS {VH-A10}" }, configured.Select(c => (string)c["InstrumentTypeDisplay"]));

                    // The status timer's first tick.
                    WaitFor(() => env.Log.Contains("Chromeleon Service Connected"), 5);
                    // One Update from the first tick only; the wait above keys on the log line
                    // that tick writes.
                    Assert.Single(env.CloudCalls("Update"));
                }
            }
        }

        [Fact]
        public void AChangedInstrumentListOrSiiConfigurationRescansOnce()
        {
            using (var env = new TestEnvironment())
            {
                InstallChromeleon(env);
                // Both instruments are declared, but the SII configuration names LC-2 while the
                // SII key is still absent.
                WriteInstrumentList("LC-1");
                WriteSiiConfiguration("LC-2");
                WriteDeclaration("LC-1", Declared("pump", "Pump", "P-1", "S-1"));
                WriteDeclaration("LC-2", Declared("uv", "UV", "U-1", "S-2"));
                using (var container = Container())
                {
                    container.Resolve<ICmSiiIntrumentConfigurationResponse>().InitializeEvent();
                    // Watchers start after the handler is hooked, so a change they report reaches
                    // the scan's handler.
                    container.Resolve<IChromeleonAccessorSignature>().InitializeSiiCmWatcher();
                    string[] Types() => Rows(container).Select(r => r.Type).ToArray();

                    // Two changes at once: one rescan. SII is not configured, so every instrument.
                    WriteInstrumentList("LC-1", "LC-2");
                    // Both writes land within the same short span, and the log count at the end
                    // shows they produced one watcher load.
                    WriteSiiConfiguration("LC-2");
                    WaitFor(() => Types().SequenceEqual(new[] { "Pump", "UV" }), 30);
                    Assert.Equal(new[] { "Pump", "UV" }, Types());

                    // SII configured: its configuration's change rescans, for its instrument only
                    // (the watchers are back on once the scan has returned).
                    Thread.Sleep(2000);
                    // Created after the container was built, yet the next rescan honours it: the
                    // SII state is read again during the scan.
                    env.CreateKey(SIIAccessor.siiConfiguredRegKey);
                    WriteSiiConfiguration("LC-2");
                    WaitFor(() => Types().SequenceEqual(new[] { "UV" }), 30);
                    Assert.Equal(new[] { "UV" }, Types());
                    // One watcher-triggered load for each of the two bursts of changes.
                    Assert.Equal(2, Count(env.Log, "LoadConfiguredDevices : isTriggeredFromWatcher : True"));
                }
            }
        }

        [Fact]
        public void ALoadAskedForWhileOneRunsIsTurnedAwayAndLeavesItRunningAlone()
        {
            using (new TestEnvironment())
            {
                WriteInstrumentList("LC-1");
                WriteDeclaration("LC-1", Declared("pump", "Pump", "P-1"));
                using (var container = Program.BuildContainer())
                {
                    // Two changes at once: one load runs, the other returns at once, and so does a
                    // third while the first still runs.
                    var accessor = container.Resolve<IChromeleonAccessorSignature>();
                    // Two loads at once on a fresh container. The instruments are not installed
                    // here, and loading devices works without that.
                    var loads = new[] { Task.Run(() => accessor.LoadConfiguredDevices(true)), Task.Run(() => accessor.LoadConfiguredDevices(true)) };
                    // WaitAny returns the index of the first task to finish, which is the one
                    // turned away since it returns at once.
                    var turnedAway = loads[Task.WaitAny(loads)];
                    Assert.Empty(turnedAway.Result);
                    // A third call made while the first load is still in its wait is turned away
                    // as well.
                    Assert.Empty(accessor.LoadConfiguredDevices(true));
                    // Result blocks until the running load ends; it reads LC-1 from the list and
                    // its declaration.
                    Assert.Equal("LC-1", loads.Single(l => l != turnedAway).Result.Single().InstrumentName);
                }
            }
        }

        [Fact]
        public void StatusReportsTheChromeleonServiceState()
        {
            using (var env = new TestEnvironment())
            {
                env.CreateKey(ChromeleonKey);
                using (var container = Container(registered: true))
                {
                    var states = new List<ConnectionStatus>();
                    // Keeps only the service-connection events; gateway events are ignored here.
                    container.Resolve<ProgressNotifier>().ConnectionStatusChanged += (type, status) => { if (type == ConnectionType.SCSAgentConnection) states.Add(status); };
                    // The reporter factory is keyed by system type; Chromeleon's reporter runs the
                    // same heartbeat.
                    var reporter = container.Resolve<Func<InstrumentSystemDiType, IInstrumentConfigReporter>>()(InstrumentSystemDiType.Chromeleon);
                    // Created after the container: the status is read from the registry on every
                    // check, so changing the value is enough.
                    var service = env.CreateKey(ServiceKey);

                    service.SetValue("Status", "Running");
                    reporter.UpdateDeviceStatusAndAcqDetail();
                    Assert.True(reporter.IsInstrumentServiceSystemConnected());

                    service.SetValue("Status", "Stopped");
                    reporter.UpdateDeviceStatusAndAcqDetail();
                    Assert.False(reporter.IsInstrumentServiceSystemConnected());

                    Assert.Equal(new[] { ConnectionStatus.Connected, ConnectionStatus.Failed }, states.ToArray());
                    // One Update per heartbeat, whatever the service state.
                    Assert.Equal(2, env.CloudCalls("Update").Count);
                }
            }
        }

        [Fact]
        public void TheMonitorProcessIsLeftAloneInEveryKnownEnvironment()
        {
            using (var env = new TestEnvironment())
            {
                // A running monitor (a program under its name) and its executable where the code names it.
                File.Copy("/bin/sleep", MonitorName);
                // The executable copied here only waits; having it at this path means any attempt
                // to start the monitor would succeed and be logged.
                File.Copy("/bin/sleep", MonitorExe);
                // Runs for 60 seconds unless killed; UseShellExecute false starts the file
                // directly as a child process.
                using (var monitor = Process.Start(new ProcessStartInfo(Path.GetFullPath(MonitorName), "60") { UseShellExecute = false }))
                using (var container = Program.BuildContainer())
                {
                    try
                    {
                        // Every value of the enum, so each known environment's settings are tried
                        // in turn.
                        foreach (SysadexEnvironmentType environment in Enum.GetValues(typeof(SysadexEnvironmentType)))
                        {
                            AgentConfigurationManager.LoadConfigurationSettings(environment);
                            // No environment in the loop maps to BCIDev.
                            Assert.NotEqual(TfcEnvironment.BCIDev, AgentServiceConfiguration.TfcEnvironment);
                            // Hooked again before each Stop, so every round stops from the same
                            // state.
                            container.Resolve<ICmSiiIntrumentConfigurationResponse>().InitializeEvent();
                            Program.Stop(container);
                        }
                        // The monitor outlived every Stop, and the log records neither a start nor
                        // a kill.
                        Assert.False(monitor.HasExited);
                        Assert.DoesNotContain("process started", env.Log);
                        Assert.DoesNotContain("Kill", env.Log);
                    }
                    finally
                    {
                        // In finally so the waiting process is ended even when an assertion fails.
                        monitor.Kill();
                    }
                }
            }
        }

        [Fact]
        public void SiiIsConfiguredByItsRegistryKeyAndNamesItsInstrument()
        {
            using (var env = new TestEnvironment())
            using (var container = Program.BuildContainer())
            {
                var sii = container.Resolve<ISIIAccessor>();
                WriteSiiConfiguration("http://localhost/ChromeleonLocal/Instruments/LC-2");
                // Without the SII key the configuration file is not consulted: the name is empty
                // although the file names LC-2.
                Assert.Equal("", sii.ReadConfiguredInstrument());
                Assert.False(sii.IsSiiConfigured);

                env.CreateKey(SIIAccessor.siiConfiguredRegKey);
                // IsSiiConfigured and the name follow the key at once, without a
                // RefreshSiiConfigured call.
                Assert.Equal("LC-2", sii.ReadConfiguredInstrument());
                Assert.True(sii.IsSiiConfigured);
            }
        }

        // The scan: declarations, the LC and mass spec paths, serial numbers.

        [Fact]
        public void DeclarationsGiveTheirTopLevelModules()
        {
            using (new TestEnvironment())
            using (var container = Program.BuildContainer())
            {
                // A signature with a plain facet; it contributes no modules.
                var plain = new Signature { Id = "health", Facet = new List<Facet> { new Facet { Id = "pump", Specification = "pressure" } } };
                var declaration = new DeclarationSignatureItem
                {
                    Declaring = { Declared("head", "Pump Head", "PH-1"), Declared("pump", "Pump", "VH-P10", "P-1", "1.5", "head", "valve"),
                                  Declared("valve", "Valve", "V-1"), Declared("uv", "UV", "VH-D10", "U-1") }
                };
                // The plain signature comes first, so the reader has to look past it to find the
                // declaration.
                var packet = new SignaturePacket { Graph = { plain, new Signature { Id = "declaration", Facet = new List<Facet> { declaration } } } };
                // Written to the working directory under a relative name, away from the monitor's
                // folders.
                File.WriteAllText("declaration.json", JsonConvert.SerializeObject(packet));

                var reader = container.Resolve<IChromeleonDeclaration>();
                reader.ReadFile("declaration.json");
                // Head and valve are the pump's components and are dropped; the top-level modules
                // keep their declared order, and the UV, which declared no version, has null.
                Assert.Equal(new[] { ("Pump", "VH-P10", "P-1", "VH-P10-M", "1.5"), ("UV", "VH-D10", "U-1", "VH-D10-M", null) },
                    reader.Modules.Select(m => (m.Label, m.Model, m.Serial, m.MaterialID, m.Version)));
                // A missing file throws an IOException-derived error.
                Assert.ThrowsAny<IOException>(() => reader.ReadFile("missing.json"));
                // The failed read left the previous modules in place.
                Assert.Equal(2, reader.Modules.Count);

                // Two declaration facets with another facet between them: the UV is the detector's
                // component in the second, and no module is listed twice.
                var second = new DeclarationSignatureItem { Declaring = { Declared("detector", "Detector", "D-1", null, null, "uv") } };
                // The plain facet sits between the two declaration facets, and the component lists
                // of both apply to the whole file.
                packet = new SignaturePacket { Graph = { new Signature { Id = "declaration", Facet = new List<Facet> { declaration, plain.Facet[0], second } } } };
                File.WriteAllText("declaration.json", JsonConvert.SerializeObject(packet));
                reader.ReadFile("declaration.json");
                // UV is dropped because the detector in the second facet lists it, and the pump
                // keeps its place ahead of the detector.
                Assert.Equal(new[] { "Pump", "Detector" }, reader.Modules.Select(m => m.Label));
            }
        }

        [Fact]
        public void ModulesOtherThanMassSpecBecomeLcRowsTypedByTheirLabel()
        {
            using (var env = new TestEnvironment())
            {
                InstallChromeleon(env);
                using (var container = Container())
                {
                    Receive(container, Instrument("LC-1", Module("Autosampler", "A-1", "S-1"), Module("Pump", "P-1"),
                        Module("Column Compartment", "C-1"), Module("UV", "U-1"), Module("VWD", "V-1"), Module("PDA", "D-1"),
                        Module("DAD", "D-2"), Module("Fraction Collector", "F-1")));
                    var rows = Rows(container);
                    // Known labels map to types (Autosampler to AS, Column Compartment to Column;
                    // UV, VWD, PDA and DAD unchanged) and an unknown label, Fraction Collector,
                    // becomes Other.
                    Assert.Equal(new[] { "AS", "Pump", "Column", "UV", "VWD", "PDA", "DAD", "Other" }, rows.Select(r => r.Type));
                    // The key uses the full label, not the mapped type.
                    Assert.Equal("LC:Column Compartment", rows[2].InstKey);
                    // Description and SIIModule both carry the module's model; the type display
                    // appends the model in braces.
                    Assert.Equal(new[] { "AS {A-1}", "Brimerel SII", "A-1", "A-1" }, new[] { rows[0].InstrumentTypeDisplay, rows[0].InstrumentNameDisplay, rows[0].Description, rows[0].SIIModule });
                    // Only the first two rows are checked: the autosampler is fixed and the pump
                    // editable.
                    Assert.Equal(new[] { false, true }, rows.Take(2).Select(r => r.IsEditable));
                }
            }
        }

        [Fact]
        public void DriverVersionComesFromTheModuleTheSiiRegistryOrChromeleon()
        {
            // SII without Chromeleon: the SII driver's version; no mass spec path.
            using (var env = new TestEnvironment())
            {
                env.CreateKey(SIIAccessor.siiConfiguredRegKey);
                // SII configured and Chromeleon absent: the SII key's Version fills in for modules
                // without a version.
                env.CreateKey(SiiVersionKey).SetValue("Version", "2.1.0");
                using (var container = Container())
                {
                    Receive(container, Instrument("LC-1", Module("Pump", "P-1"), Module("UV", "U-1", null, "1.6"), Module("Orbitrap MS", "Exploris")));
                    // Only two rows: the mass spec module gets none. The UV's own 1.6 wins over
                    // the SII version.
                    Assert.Equal(new[] { "2.1.0", "1.6" }, Rows(container).Select(r => r.DriverVersion));
                    Assert.Contains("CM System not detected, not executing CM-MS logic", env.Log);
                }
            }

            // Chromeleon without SII: the installed Chromeleon's version.
            using (var env = new TestEnvironment())
            {
                InstallChromeleon(env, "7.3.1");
                using (var container = Container())
                {
                    Receive(container, Instrument("LC-1", Module("Pump", "P-1")));
                    // No module version, so the installed program's DisplayVersion is used.
                    Assert.Equal("7.3.1", Rows(container).Single().DriverVersion);
                }
            }

            // Chromeleon without its installed-program entry: the modules' own versions, or none.
            using (var env = new TestEnvironment())
            {
                env.CreateKey(ChromeleonKey);
                using (var container = Container())
                {
                    Receive(container, Instrument("LC-1", Module("Pump", "P-1", null, "1.5"), Module("UV", "U-1")));
                    // The key without an uninstall entry gives no fallback: the pump keeps 1.5 and
                    // the UV has null.
                    Assert.Equal(new[] { "1.5", null }, Rows(container).Select(r => r.DriverVersion));
                }
            }

            // Neither: nothing is scanned.
            using (var env = new TestEnvironment())
            using (var container = Container())
            {
                Receive(container, Instrument("LC-1", Module("Pump", "P-1", null, "1.5")));
                Assert.Empty(Rows(container));
                // Neither system detected: the handler stores nothing and logs both flags.
                Assert.Contains("CM Detected : False, SII Detected : False", env.Log);
            }
        }

        [Fact]
        public void ARescanReplacesTheLcRowsKeepingSerialsAndServiceProvider()
        {
            using (var env = new TestEnvironment())
            {
                InstallChromeleon(env);
                using (var container = Container())
                {
                    // First scan stores Pump and AS rows.
                    Receive(container, Instrument("LC-1", Module("Pump", "P-1", "S-1"), Module("Autosampler", "A-1")));
                    // A stored driver version that is not a dotted version is not compared.
                    container.Resolve<ILocalAgentDb>().SQLiteConnection.Execute("UPDATE InstrumentConfiguration6 SET SerialNumber = 'S-2', ServiceProvider = 'Acme', DriverVersion = '3' WHERE Type = 'AS'");

                    // The pump has gone and the column is new. The AS row keeps the serial and
                    // provider edited into the database even though the scan brought no serial for
                    // it.
                    Receive(container, Instrument("LC-1", Module("Autosampler", "A-1"), Module("Column Compartment", "C-1")));
                    Assert.Equal(new[] { ("AS", "S-2", "Acme"), ("Column", null, null) }, Rows(container).Select(r => (r.Type, r.SerialNumber, r.ServiceProvider)));
                    Assert.Contains("CM UpdateLcConfigurationReceived changed list count 2", env.Log);
                    // The mass spec path runs on every scan; with no mass spec module its change
                    // list is empty, once for each of the two scans so far.
                    Assert.Equal(2, Count(env.Log, "CM UpdateMsConfigurationReceived changed list count 0"));

                    // A mass spec module makes the mass spec path carry values over too: each LC
                    // module still keeps only its own stored serial and service provider.
                    Receive(container, Instrument("LC-1", Module("Orbitrap MS", "Orbitrap Exploris 480"), Module("Autosampler", "A-1"),
                        Module("Column Compartment", "C-1"), Module("UV", "U-1")));
                    // The mass spec module adds no row, and each LC row keeps only its own stored
                    // values.
                    Assert.Equal(new[] { ("AS", "S-2", "Acme"), ("Column", null, null), ("UV", null, null) }, Rows(container).Select(r => (r.Type, r.SerialNumber, r.ServiceProvider)));
                    // Without a registration nothing is uploaded.
                    Assert.Empty(env.CloudCalls("UpdateConfiguredInstruments"));
                }
            }
        }

        [Fact]
        public void WithATokenSerialNumbersAreValidatedAndTheChangesLogged()
        {
            using (var env = new TestEnvironment())
            {
                InstallChromeleon(env);
                // Answers for two of the three modules: the pump is found, the UV is not, the
                // autosampler gets no entry.
                env.WriteCloudData(@"{""ValidateSerialNumber"": {""IsSuccess"": true, ""Result"": [
                    {""InventoryRecordFound"": true, ""InventoryTarget"": {""ReportedProductModel"": ""P-1"", ""SerialNumber"": ""S-1"", ""ProductFamily"": ""Vanquish"",
                     ""MaterialNumber"": ""M-1"", ""WarrantyEndDate"": ""2030-01-01"", ""ExtendedWarrantyEndDate"": ""2032-06-30""}},
                    {""InventoryRecordFound"": false, ""InventoryTarget"": {""ReportedProductModel"": ""U-1"", ""SerialNumber"": ""S-9""}}]}}");
                using (var container = Container(registered: true))
                {
                    Receive(container, Instrument("LC-1", Module("Pump", "P-1", "S-1"), Module("UV", "U-1", "S-9"), Module("Autosampler", "A-1")));

                    var request = env.CloudCalls("ValidateSerialNumber").Single()["Request"];
                    // Every module is sent, one without a serial too, as model and serial: the
                    // autosampler has an empty serial.
                    Assert.Equal(new[] { "P-1:S-1", "U-1:S-9", "A-1:" }, request.Select(r => r["productModel"] + ":" + r["instrumentSerialNumber"]));
                    var rows = Rows(container);
                    // A found pump takes its family, material number and extended warranty end
                    // from the inventory record.
                    Assert.Equal((true, "Vanquish", "M-1", new DateTime(2032, 6, 30)), (rows[0].SerialNumberFound, rows[0].ProductFamily, rows[0].MaterialId, rows[0].WarrantyExpirationDate));
                    // The record not found and the module with no answer both end up not found.
                    Assert.Equal(new[] { false, false }, rows.Skip(1).Select(r => r.SerialNumberFound));
                    Assert.Equal(3, env.CloudCalls("UpdateConfiguredInstruments").Last()["Request"]["Configured"].Count());
                    // The change event is sent in the background, so the test polls for it.
                    WaitFor(() => env.CloudCalls("AddInstrumentEvent").Count > 0, 5);
                    var changes = env.CloudCalls("AddInstrumentEvent").Single()["Request"]["DetailInstConfiguration"]["Configured"];
                    // On the first scan every module is an addition.
                    Assert.Equal(new[] { (int)Brimerel.ICSCommon.Model.Inst.InstrumentChangeType.InstrumentConfigurationChangedAdd }, changes.Select(c => (int)c["ChangeType"]).Distinct());
                }
            }
        }

        [Fact]
        public void MassSpecModulesTakeTheMassSpecPath()
        {
            using (var env = new TestEnvironment())
            {
                InstallChromeleon(env);
                using (var container = Container(registered: true))
                {
                    // An earlier mass spec row that the new scan must report as changed.
                    container.Resolve<ILocalAgentDb>().LocalInstrumentConfigurationDal.DeleteAllAndInsert(new List<LocalInstrumentConfiguration> {
                        new LocalInstrumentConfiguration { Id = "Old MS", InstKey = "MS:Old MS", InstrumentType = "MS", InstrumentNameDisplay = "Old MS" } });
                    Receive(container, Instrument("LC-1", Module("Orbitrap MS", "Orbitrap Exploris 480", "MS-1"), Module("Pump", "P-1", "S-1", "1.5")));

                    // The mass spec's model needs an instrument plugin, and none exists here.
                    Assert.Contains("Instrument Plugin not found for foundation instrument name 'Orbitrap Exploris 480'", env.Log);
                    // The mass spec module is still validated, with a null productModel.
                    Assert.Contains(env.CloudCalls("ValidateSerialNumber").First()["Request"], m => (string)m["productModel"] == null);
                    // Without the plugin's information the mass spec has no name and is not stored.
                    Assert.Equal(new[] { "SiiXcalibur" }, Rows(container).Select(r => r.Id));
                    WaitFor(() => env.CloudCalls("AddInstrumentEvent").Count == 2, 5);
                    var changes = env.CloudCalls("AddInstrumentEvent").First()["Request"]["DetailInstConfiguration"]["Configured"];
                    // The first event lists the old entry with change type 3 and the new mass spec
                    // with 2.
                    Assert.Equal(new[] { "Old MS:3", "Orbitrap Exploris 480:2" }, changes.Select(c => c["Id"] + ":" + c["ChangeType"]));
                }
            }
        }

        // The status heartbeat's gates.

        [Fact]
        public void StatusIsSentOnlyForChromeleonWithCloudConnectAndAToken()
        {
            using (var env = new TestEnvironment())
            {
                // StartPending: an installed service that is not running.
                env.CreateKey(ServiceKey).SetValue("Status", "StartPending");
                using (var container = Container())
                {
                    var events = new List<(ConnectionType, ConnectionStatus)>();
                    container.Resolve<ProgressNotifier>().ConnectionStatusChanged += (type, status) => events.Add((type, status));
                    var heartbeat = container.Resolve<ICmUpdateInstrumentStatusOnCloud>();
                    void Refresh()
                    {
                        container.Resolve<AgentSettingsManager>().LoadSettings();
                        container.Resolve<ICMConfigurationManager>().DetectInstalledSystems();
                    }

                    // Nothing happens here: Chromeleon is not detected yet.
                    heartbeat.UpdateDeviceStatusAndAcqDetail();
                    env.CreateKey(ChromeleonKey);
                    Refresh();
                    env.WriteCloudData(@"{""IsCloudConnectAllowed"": false}");
                    // Detected, but the cloud refuses cloud connect, so again nothing is reported.
                    heartbeat.UpdateDeviceStatusAndAcqDetail();
                    Assert.Empty(events);

                    env.WriteCloudData("{}");
                    heartbeat.UpdateDeviceStatusAndAcqDetail();
                    // Cloud connect is allowed but there is no token: one gateway failure and no
                    // Update.
                    Assert.Equal((ConnectionType.AgentGatewayConnection, ConnectionStatus.Failed), events.Single());
                    Assert.Empty(env.CloudCalls("Update"));

                    // Only Running counts as connected.
                    Register(container);
                    Refresh();
                    heartbeat.UpdateDeviceStatusAndAcqDetail();
                    // With a token the state is sent, and anything but Running counts as a failed
                    // connection.
                    Assert.Equal((ConnectionType.SCSAgentConnection, ConnectionStatus.Failed), events.Last());
                    Assert.False(container.Resolve<ICMServiceClient>().IsCMServiceRunning);

                    // A service that is not installed: the state is sent, the service check fails.
                    Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(ServiceKey);
                    // With the key deleted the Status read throws; the Update count reaches two,
                    // so the state is still sent, and the exception lands in the log.
                    heartbeat.UpdateDeviceStatusAndAcqDetail();
                    Assert.Equal(2, env.CloudCalls("Update").Count);
                    Assert.Contains("UpdateDeviceStatusAndAcqDetail Exception Thrown: Service ChromeleonInstrumentServer was not found", env.Log);
                }
            }
        }

        // The SII configuration file.

        [Fact]
        public void TheSiiInstrumentIsTheLastPartOfTheConfiguredUrl()
        {
            using (var env = new TestEnvironment())
            using (var container = Program.BuildContainer())
            {
                env.CreateKey(SIIAccessor.siiConfiguredRegKey);
                var sii = container.Resolve<ISIIAccessor>();
                // The flat name the code reads, without the folder copy.
                var file = SIIAccessor.ConfigurationFilePath + @"\" + SIIAccessor.ConfigurationFilename;

                // No file yet: empty name.
                Assert.Equal("", sii.ReadConfiguredInstrument());
                // A bare name has no separators, so it is the name.
                WriteSiiConfiguration("LC-3");
                Assert.Equal("LC-3", sii.ReadConfiguredInstrument());
                // A trailing slash leaves an empty last part.
                WriteSiiConfiguration("http://localhost/Instruments/");
                Assert.Equal("", sii.ReadConfiguredInstrument());
                // No Url element gives an empty name as well.
                File.WriteAllText(file, "<Configuration><Instrument /></Configuration>");
                Assert.Equal("", sii.ReadConfiguredInstrument());
                // Malformed XML is caught: the result is empty and the exception is logged.
                File.WriteAllText(file, "<Configuration>");
                Assert.Equal("", sii.ReadConfiguredInstrument());
                Assert.Contains("Exception from ReadConfiguredInstrument", env.Log);
            }
        }
    }
}
