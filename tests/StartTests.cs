/*
 * Runs the agent's startup inside a TestEnvironment and checks what it leaves behind. Each test
 * first seeds files, database rows or canned cloud replies. It then builds the Autofac container
 * and calls Program.Start through StartProgram. Finally it asserts on the log, database contents,
 * recorded cloud calls or written files. Some tests build a container without starting it, only to
 * seed the database before a real start. Order inside a test matters, because each start reads
 * what earlier steps wrote to disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Agent.InstrumentConfigReporter.PluginLogic;
using Autofac;
using Brimerel.Adapt.Signature.Contracts.Model;
using Brimerel.Adapt.Signature.Contracts.Signature;
using Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite;
using Brimerel.Agent.InstrumentConfigReporter.Util;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.ConfiguredInstruments;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Host;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Inst;
using Dapper;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Agent.InstrumentConfigReporter.Tests
{
    /// <summary>What the start program does for the module, and the jobs it runs at start.</summary>
    public class StartTests
    {
        /// <summary>
        /// Builds and starts a fresh container each call. The caller owns the returned container
        /// and disposes it, which the tests do with using blocks.
        /// </summary>
        private static IContainer StartProgram()
        {
            // The platform type is static, so it is cleared before every build; each start then
            // begins without a type left over from an earlier start in the same process.
            InstrumentConfigSystem.InstrumentSystemType = null;
            var container = Program.BuildContainer();
            Program.Start(container);
            return container;
        }

        /// <summary>
        /// Starts twice in one environment. The first start has no Foundation executable or state
        /// file and must log that no platform was found. The second start happens after both are
        /// placed, and must report Foundation as installed and set up the status timer from it. The
        /// copy target is a relative path, so it resolves against the process's current directory.
        /// </summary>
        [Fact]
        public void StartResolvesTheReporterOfTheDetectedPlatform()
        {
            using (var env = new TestEnvironment())
            {
                using (StartProgram())
                {
                    Assert.Contains("No acquisition platform detected", env.Log);
                }

                // A Foundation executable whose file version (Autofac's, 4.9.x) is recent enough.
                File.Copy(typeof(ContainerBuilder).Assembly.Location, @"Brimerel\Foundation\BrimerelFisher.Foundation.AcquisitionService.exe");
                // The idle state file is written before the second start so that detection sees
                // Foundation in an idle state.
                File.WriteAllText(TestEnvironment.FoundationStateFile, FoundationRun.IdleState);
                using (StartProgram())
                {
                    Assert.True(ICAgentSettingsInstance.IsFoundationInstalled);
                    Assert.Contains("OnInstrumentStatusTimerTrigger initialized from Foundation", env.Log);
                }
            }
        }

        /// <summary>
        /// Each Store call replaces the stored rows, and the picked mass spec is checked after
        /// each. A plain row yields its own display name, "Other device". A lone SiiXcalibur row
        /// yields its SIIModule "GC oven" and is flagged as SII. With Pump stored before GC oven,
        /// the first row's serial S2 is reported. A TNG Calcium row stored first is flagged as TNG
        /// with serial S3. An Exactive row with a manual serial M1 reports M1 rather than its own
        /// S4.
        /// </summary>
        [Fact]
        public void WellKnownMassSpecComesFromTheStoredRowsInOrder()
        {
            using (new TestEnvironment())
            using (var container = StartProgram())
            {
                var db = container.Resolve<ILocalAgentDb>();
                var known = container.Resolve<IKnownConfiguredManager>();
                // DeleteAllAndInsert empties the table before inserting, so each case sees only
                // the rows passed to this call.
                void Store(params LocalInstrumentConfiguration[] rows) => db.LocalInstrumentConfigurationDal.DeleteAllAndInsert(rows.ToList());

                Store(new LocalInstrumentConfiguration { Id = "Other", SerialNumber = "S0", InstrumentNameDisplay = "Other device" });
                Assert.Equal("Other device", known.GetWellKnownConfiguredMassSpec().InstrumentNameDisplay);

                Store(new LocalInstrumentConfiguration { Id = "SiiXcalibur", InstKey = "LC:GC oven", SIIModule = "GC oven", SerialNumber = "S1" });
                var gc = known.GetWellKnownConfiguredMassSpec();
                Assert.Equal("GC oven", gc.InstrumentNameDisplay);
                Assert.True(gc.IsSiiConfigured);

                Store(new LocalInstrumentConfiguration { Id = "SiiXcalibur", Type = "Pump", SIIModule = "Pump A", SerialNumber = "S2" },
                      new LocalInstrumentConfiguration { Id = "SiiXcalibur", InstKey = "LC:GC oven", SIIModule = "GC oven", SerialNumber = "S1" });
                // Both rows are SiiXcalibur, and the pump row stored first supplies the serial.
                // This is the stored-order rule the test name refers to.
                Assert.Equal("S2", known.GetWellKnownConfiguredMassSpec().MSSerialAutoReported);

                Store(new LocalInstrumentConfiguration { Id = InstConfigConstants.TNGCalcium, InstrumentType = "MS", SerialNumber = "S3", InstrumentNameDisplay = "Calcium" },
                      new LocalInstrumentConfiguration { Id = "SiiXcalibur", Type = "Pump", SIIModule = "Pump A", SerialNumber = "S2" });
                var tng = known.GetWellKnownConfiguredMassSpec();
                Assert.True(tng.IsTngConfigured);
                Assert.Equal("S3", tng.EffectiveMSSerialNumber);

                Store(new LocalInstrumentConfiguration { Id = InstConfigConstants.BrimerelExactive, InstrumentType = InstConfigConstants.InstType_MassSpec, SerialNumber = "S4" });
                // The manual serial is stored after the Exactive row. The effective serial then
                // comes from it, not from the row's S4.
                db.SerialNumberManualDal.Replace(new SerialNumberManual { SerialNumber = "M1" });
                var exactive = known.GetWellKnownConfiguredMassSpec();
                Assert.True(exactive.IsExactiveConfigured);
                Assert.False(exactive.IsTngConfigured);
                Assert.Equal("M1", exactive.EffectiveMSSerialNumber);
            }
        }

        /// <summary>
        /// Buffered messages are sent in insertion order, and a sent message leaves the
        /// non-synchronized list. A refused message is still marked as synchronized, but it keeps
        /// the cloud's error text. Two unawaited sync calls must still drain the queue, and the
        /// later message must be the last call.
        /// </summary>
        [Fact]
        public void BufferedLogbookMessagesReachTheCloudInOrder()
        {
            using (var env = new TestEnvironment())
            using (var container = StartProgram())
            {
                var db = container.Resolve<ILocalAgentDb>();
                db.BufferedMessageDal.InsertMessage(new AddInstrumentEvent { EventValue = "first" });
                db.BufferedMessageDal.InsertMessage(new AddInstrumentEvent { EventValue = "second" });
                // waitUntilFinished makes the call block, so the assertions just below see the
                // finished sync.
                db.SynchronizeManager.TrySynchronize(waitUntilFinished: true);
                Assert.Equal(new[] { "first", "second" }, env.CloudCalls("AddInstrumentEvent").Select(c => (string)c["Request"]["EventValue"]));
                Assert.Empty(db.BufferedMessageDal.GetNonSynchronizedMessages());

                // This canned reply makes the cloud refuse AddInstrumentEvent. The query below
                // then finds the row flagged IsSynchronizedToCloud = 1 with "refused" in
                // SyncError.
                env.WriteCloudData(@"{""AddInstrumentEvent"": {""IsSuccess"": false, ""Error"": ""refused""}}");
                db.BufferedMessageDal.InsertMessage(new AddInstrumentEvent { EventValue = "third" });
                db.SynchronizeManager.TrySynchronize(waitUntilFinished: true);
                Assert.Equal("refused", db.SQLiteConnection.ExecuteScalar<string>("SELECT SyncError FROM BufferedMessage2 WHERE IsSynchronizedToCloud = 1 AND SerializedObj LIKE '%third%'"));

                // An empty object replaces the refusal written above, so the next calls are no
                // longer refused.
                env.WriteCloudData("{}");
                db.BufferedMessageDal.InsertMessage(new AddInstrumentEvent { EventValue = "fourth" });
                // These calls do not wait. The loop below polls up to 50 times at 100 ms, about 5
                // seconds, for the queue to drain before asserting.
                db.SynchronizeManager.TrySynchronize();
                db.BufferedMessageDal.InsertMessage(new AddInstrumentEvent { EventValue = "fifth" });
                db.SynchronizeManager.TrySynchronize();
                for (var i = 0; i < 50 && db.BufferedMessageDal.GetNonSynchronizedMessages().Count > 0; i++)
                {
                    System.Threading.Thread.Sleep(100);
                }
                Assert.Empty(db.BufferedMessageDal.GetNonSynchronizedMessages());
                Assert.Equal("fifth", (string)env.CloudCalls("AddInstrumentEvent").Last()["Request"]["EventValue"]);
            }
        }

        /// <summary>
        /// A device registration is stored before the start. The start must then write the service
        /// registry manifest with the local endpoint, that registration's DeviceId, and a TNG
        /// SessionComplete route.
        /// </summary>
        [Fact]
        public void ServiceManifestIsWrittenWithTheDeviceOfTheToken()
        {
            using (var env = new TestEnvironment())
            {
                var manifestFile = Path.Combine(env.Folder, "Brimerel_ServiceRegistry", "almanacagent_v1.manifest");
                // This container is only built, never started. InitializeInstance is therefore
                // called explicitly before rows are inserted into the agent database.
                using (var container = Program.BuildContainer())
                {
                    container.Resolve<ILocalAgentDb>().InitializeInstance();
                    // The unencrypted token and key are given as input, and EncryptAndInsert
                    // stores them encrypted.
                    new LocalInstrumentRegistrationDal(container.Resolve<ILocalAgentDb>().SQLiteConnection)
                        .EncryptAndInsert(new LocalInstrumentRegistration { DeviceId = "dev-7", MasterTokenUnencrypted = "t", PrivKeyUnencrypted = "k" });
                }
                using (StartProgram())
                {
                    var manifest = JObject.Parse(File.ReadAllText(manifestFile));
                    Assert.Equal("http://127.0.0.1:42830", (string)manifest["endpoint"]);
                    Assert.Equal("dev-7", (string)manifest["metadata"]["deviceId"]);
                    Assert.Contains("/agent/inst/tng/events/SessionComplete", manifest["routes"].Select(r => (string)r["route"]));
                }
            }
        }

        /// <summary>
        /// The container is built but not started. A marker file in the current directory makes the
        /// detector plugin's first request return no system info. After the file is deleted, the
        /// next request starts the plugin again and returns its serial VUV-1001.
        /// </summary>
        [Fact]
        public void APluginWhoseStartupFailedIsStartedAgainAtTheNextRequest()
        {
            using (new TestEnvironment())
            using (var container = Program.BuildContainer())
            {
                var plugins = container.Resolve<PluginLoader>();
                File.WriteAllText("VendorDetector.offline", "");
                Assert.Null(plugins.RequestInstrumentSystemInfo("Vendor UV Detector", "Detector").Item1);
                File.Delete("VendorDetector.offline");
                Assert.Equal("VUV-1001", plugins.RequestInstrumentSystemInfo("Vendor UV Detector", "Detector").Item1?.SerialNumber);
            }
        }

        /// <summary>
        /// Seeds a registration table in the old format: an integer DeviceId of 12 and a token
        /// encrypted with StringCipher. This is written to the agent database before any start, so
        /// the start meets it as existing data.
        /// </summary>
        private static void CreateLegacyRegistration()
        {
            using (var container = Program.BuildContainer())
            {
                var db = container.Resolve<ILocalAgentDb>();
                db.InitializeInstance();
                db.SQLiteConnection.Execute(@"CREATE TABLE InstrumentRegistration (DeviceId INTEGER, InstrumentToken TEXT, RegisteredByUserName TEXT, RegisteredByPrincipalId TEXT, InstrumentName TEXT);
                    INSERT INTO InstrumentRegistration VALUES (12, @Token, 'alice', 'p-1', 'Orbitrap')", new { Token = StringCipher.Encrypt("icon-token", "<token-cipher-key>") });
            }
        }

        /// <summary>
        /// Uses two fresh environments on the OperatorControls platform. When the cloud accepts,
        /// the start sends the decrypted legacy token and writes one InstrumentRegistration2 row
        /// holding the returned token, encrypted with the same key. A later check then says no
        /// migration is needed. When the cloud refuses, no new row is written and exactly one table
        /// named InstrumentRegistration_archive_ followed by a suffix exists.
        /// </summary>
        [Fact]
        public void LegacyTokenIsMigratedOrTheRegistrationReset()
        {
            using (var env = new TestEnvironment(platform: "OperatorControls"))
            {
                CreateLegacyRegistration();
                env.WriteCloudData(@"{""MigrateIconTokenToAdapt"": {""IsSuccess"": true, ""Result"": {""MasterToken"": ""adapt-token""}}}");
                using (var container = StartProgram())
                {
                    var cnn = container.Resolve<ILocalAgentDb>().SQLiteConnection;
                    Assert.Equal("icon-token", (string)env.CloudCalls("MigrateIconTokenToAdapt").Single()["Request"]["IconToken"]);
                    var migrated = cnn.Query<LocalInstrumentRegistration>("SELECT * FROM InstrumentRegistration2").Single();
                    // The integer 12 from the legacy table is read back as the string "12".
                    Assert.Equal("12", migrated.DeviceId);
                    Assert.Equal("adapt-token", StringCipher.Decrypt(migrated.MasterToken, "<token-cipher-key>"));
                    Assert.False(container.Resolve<Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite.IAgentMigrateTokenUtil>().MigrateIconTokenToAdaptIsNeeded());
                }
            }

            using (var env = new TestEnvironment(platform: "OperatorControls"))
            {
                CreateLegacyRegistration();
                env.WriteCloudData(@"{""MigrateIconTokenToAdapt"": {""IsSuccess"": false, ""Error"": ""unknown device""}}");
                using (var container = StartProgram())
                {
                    var cnn = container.Resolve<ILocalAgentDb>().SQLiteConnection;
                    Assert.Empty(cnn.Query<LocalInstrumentRegistration>("SELECT * FROM InstrumentRegistration2"));
                    Assert.Equal(1, cnn.ExecuteScalar<int>("SELECT Count(*) FROM sqlite_master WHERE name LIKE 'InstrumentRegistration_archive_%'"));
                }
            }
        }

        /// <summary>
        /// Builds a packet with one TNG signature and one "ms" facet, both spanning the hour before
        /// timeEnd. The cleanup test varies only the id, the facet specification and timeEnd.
        /// </summary>
        private static SignaturePacket Packet(string id, string specification, DateTime timeEnd)
        {
            var signature = new Signature { Id = id, Provider = "TNG", TimeStart = timeEnd.AddHours(-1), TimeEnd = timeEnd };
            signature.Facet.Add(new Facet { Id = "ms", Specification = specification, TimeStart = timeEnd.AddHours(-1), TimeEnd = timeEnd });
            return new SignaturePacket { Graph = new List<object> { signature } };
        }

        /// <summary>
        /// Seeds the signature database directly and then starts. Afterwards newest-spray, aged 80
        /// days, and recent, aged 1 day, remain. old-spray at 100 days and old-vacuum at 90 days
        /// are gone, and so is the "Old" device that held only old-vacuum.
        /// </summary>
        [Fact]
        public void OldSignatureRecordsAreCleanedAtStart()
        {
            using (var env = new TestEnvironment())
            {
                var signatureDb = new SignatureDb();
                signatureDb.InitializeInstance(new ProgressNotifier());
                var data = signatureDb.SignatureDataManager;
                var oldDevice = data.InsertDeviceDataIntoDB("Old", "MS", "1");
                var device = data.InsertDeviceDataIntoDB("Orbitrap", "MS", "2");
                data.InsertSigDataIntoDB(Packet("old-vacuum", "vacuum", DateTime.Now.AddDays(-90)), 1, oldDevice);
                data.InsertSigDataIntoDB(Packet("old-spray", "spray", DateTime.Now.AddDays(-100)), 1, device);
                data.InsertSigDataIntoDB(Packet("newest-spray", "spray", DateTime.Now.AddDays(-80)), 1, device);
                data.InsertSigDataIntoDB(Packet("recent", "vacuum", DateTime.Now.AddDays(-1)), 1, device);
                // The seeding instance is disposed before the start, which opens the signature
                // database through its own container.
                signatureDb.Dispose();

                using (var container = StartProgram())
                {
                    var cnn = container.Resolve<ISignatureDb>().SQLiteConnection;
                    Assert.Equal(new[] { "newest-spray", "recent" }, cnn.Query<string>("SELECT packetId FROM signature_packet ORDER BY packetId"));
                    Assert.Equal(new[] { "Orbitrap" }, cnn.Query<string>("SELECT deviceModel FROM device"));
                }
            }
        }
    }
}
