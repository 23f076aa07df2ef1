/*
 * Runs the agent program's Autofac container against a separate DeviceServices process and checks
 * how the TNG managers, the heartbeat and the device-integration clients register, get called
 * back, upload and store signatures. Each test creates a TestEnvironment first. It then creates a
 * DeviceServices object, which writes free loopback ports into the URL app settings, and only
 * after that builds the container, so the program reads the test's URLs. The process runs only
 * after Start, so tests can see what is buffered while the services are down. Results are read
 * back from the record files in the test folder and from the signature database.
 * DeviceCommunicationType.DeviceType is static and shared by the managers, so each start resets
 * it.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Autofac;
using Brimerel.Adapt.Signature.Contracts.Signature;
using Brimerel.Agent.DeviceIdentity;
using Brimerel.Agent.InstrumentConfigReporter.Dal.Connection;
using Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite;
using Brimerel.Agent.InstrumentConfigReporter.DIClients;
using Brimerel.Agent.InstrumentConfigReporter.TngManager;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.DeviceCommunication;
using Brimerel.Agent.Service.Contracts.Logic;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Host;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ApiClientBase;
using Dapper;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Agent.InstrumentConfigReporter.Tests
{
    /// <summary>
    /// TNG and the Chromeleon/GC device-integration services, as the start program joins them, with the
    /// device services stand-in (stubs/DeviceServices) running as a process.
    /// </summary>
    public class TngDeviceIntegrationTests
    {
        /// <summary>
        /// Registry key whose Version value tells the program which TNG is installed. It lies under
        /// SOFTWARE\Wow6432Node, which TestEnvironment.Dispose deletes (registry names ignore
        /// case), so the key never outlives a test.
        /// </summary>
        private const string TngKey = @"SOFTWARE\WOW6432Node\Finnigan\XCalibur\Devices\TNG-Calcium";

        /// <summary>
        /// Without tngVersion no key is written and the program sees no TNG installed; the
        /// heartbeat then asks the process nothing, as the heartbeat test checks.
        /// </summary>
        private static IContainer StartProgram(TestEnvironment env, string tngVersion = null)
        {
            if (tngVersion != null)
            {
                env.CreateKey(TngKey).SetValue("Version", tngVersion);
            }
            // Both fields are static and keep the previous test's values, so they are reset before
            // the container is built. Http is only the starting type: the tests expect the program
            // to change it from the registry version, e.g. 3.1.0 yields the secure manager.
            InstrumentConfigSystem.InstrumentSystemType = null;
            DeviceCommunicationType.DeviceType = DeviceDiType.Http;
            // The caller owns the returned container and disposes it at the end of the test.
            var container = Program.BuildContainer();
            Program.Start(container);
            return container;
        }

        /// <summary>
        /// The factory is called with the type current at call time, so the same call can return a
        /// different manager after the heartbeat switches the type. NetTcp and Https give the same
        /// secure instance, and Http gives the plain one.
        /// </summary>
        private static TngCommunicationBase TngManager(IContainer container)
        {
            return (TngCommunicationBase)container.Resolve<Func<DeviceDiType, IDeviceCommunicationManager>>()(DeviceCommunicationType.DeviceType);
        }

        /// <summary>
        /// Builds a JSON-LD packet with one adapt:Signature node and one hour-long facet per
        /// specification, each ending DaysAgo days before now; every facet has the Id "item".
        /// </summary>
        private static JObject Packet(string id, params (string Specification, int DaysAgo)[] facets)
        {
            // The signature ends with its most recent facet. For ("vacuum", 90) and ("spray", 1)
            // it ends one day ago and starts an hour earlier; with no facets it ends now.
            var end = DateTime.Now.AddDays(-(facets.Length == 0 ? 0 : facets.Min(f => f.DaysAgo)));
            return new JObject
            {
                ["@graph"] = new JArray(new JObject
                {
                    ["@type"] = "adapt:Signature", ["Id"] = id, ["Provider"] = "test", ["TimeStart"] = end.AddHours(-1), ["TimeEnd"] = end,
                    ["Facet"] = new JArray(facets.Select(f => new JObject
                    {
                        ["@type"] = "adapt:Facet", ["Id"] = "item", ["Specification"] = f.Specification,
                        ["TimeStart"] = DateTime.Now.AddDays(-f.DaysAgo).AddHours(-1), ["TimeEnd"] = DateTime.Now.AddDays(-f.DaysAgo)
                    }))
                })
            };
        }

        /// <summary>
        /// Single throws unless the graph holds exactly one node, so a packet with more nodes fails
        /// the test here.
        /// </summary>
        private static string PacketId(TngSignatureResponse response)
        {
            return ((Signature)response.Data.Graph.Single()).Id;
        }

        /// <summary>
        /// Polls up to 300 times at 100 ms, about 30 s, which is enough for the first checks the
        /// program makes 10 s after starting.
        /// </summary>
        private static void WaitUntil(Func<bool> condition)
        {
            for (var i = 0; i < 300 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            // The condition is asserted once more so that running out of attempts fails the test
            // instead of falling through.
            Assert.True(condition());
        }

        [Fact]
        public void TngHeartbeatFindsTheServiceAndReplaysTheRegistrationsMadeWhileItWasDown()
        {
            using (var env = new TestEnvironment())
            using (var services = new DeviceServices(env, new JObject { ["TNG"] = new JObject { ["SoftwareVersion"] = "3.5.0" } }))
            using (var container = StartProgram(env, "3.5.0"))
            {
                var heartBeat = container.Resolve<IDIHeartBeat>();
                var tng = TngManager(container);
                Assert.IsType<TngCommunicationManager>(tng);
                // Before the process runs, the plain manager keeps the registration in
                // RegisteredEventsRequested and answers with this message. The wait below takes
                // that list becoming empty as the sign that the heartbeat found the service and
                // the registration was sent.
                Assert.Equal("TNG Service DI not alive, buffering request", tng.Register(DeviceCommunicationEventType.ServiceBundleEvent, "SessionComplete").ErrorMessage);
                Assert.False(heartBeat.IsAlive);

                services.Start();
                // The managers' first check runs 10 s after the start.
                WaitUntil(() => tng.RegisteredEventsRequested.Count == 0);
                Assert.True(heartBeat.IsAlive);
                // Version 3.5.0 from the process switches the type to Https, so the replayed
                // registration names the https agent endpoint on port 42828, not the plain one on
                // 42830.
                Assert.Equal(DeviceDiType.Https, DeviceCommunicationType.DeviceType);
                Assert.Equal("https://127.0.0.1:42828/agent/inst/tng/events/SessionComplete",
                    (string)services.Requests("system/client/registration/register").Single()["Request"]["EndPoint"]);
            }
        }

        [Fact]
        public void TngManagerSendsItsRequestsToTheUrlTheHeartbeatSwitchesTo()
        {
            using (var env = new TestEnvironment())
            using (var services = new DeviceServices(env, new JObject()))
            using (var container = StartProgram(env, "3.1.0"))
            {
                // TNG answers on its plain URL only: the secure manager starts on the secure URL, and the
                // heartbeat's version 3.4.0 switches it to the plain one.
                services.Write(new JObject { ["TNG"] = new JObject { ["SoftwareVersion"] = "3.4.0", ["Urls"] = new JArray(ConfigurationManager.AppSettings["TNGUrl"]) } });
                var tng = TngManager(container);
                Assert.IsType<TngSecureCommunicationManager>(tng);
                // This first registration fails because the process isn't running yet. It is sent
                // after the heartbeat moves the manager to the plain URL, which is why the
                // recorded endpoint is the http one.
                Assert.False(tng.Register(DeviceCommunicationEventType.ServiceBundleEvent, "SessionComplete").IsSuccess);

                services.Start();
                WaitUntil(() => tng.RegisteredEventsRequested.Count == 0);
                Assert.Equal("http://127.0.0.1:42830/agent/inst/tng/events/SessionComplete",
                    (string)services.Requests("system/client/registration/register").Single()["Request"]["EndPoint"]);
            }
        }

        [Fact]
        public void TngEventRegistrationAndServiceBundleEventsComeBackThroughTheAgentEndpoint()
        {
            using (var env = new TestEnvironment())
            using (var services = new DeviceServices(env, new JObject { ["TNG"] = new JObject { ["SoftwareVersion"] = "3.5.0" } }))
            using (var container = StartProgram(env, "3.5.0"))
            {
                services.Start();
                var tng = TngManager(container);
                var events = new List<ServerEventDetail>();
                tng.OnServerEvent += (sender, e) => events.Add(e.ServerEventDetail);

                Assert.True(tng.Register(DeviceCommunicationEventType.ServiceBundleEvent, "SessionComplete").IsSuccess);
                // The expected registrations show that generating a service bundle registers
                // ServiceBundleCompleted by itself, after SessionComplete.
                Assert.True(tng.GenerateServiceBundle("bundles", "2024-01-01").IsSuccess);
                Assert.Equal(new[] { "http://127.0.0.1:42830/agent/inst/tng/events/SessionComplete", "http://127.0.0.1:42830/agent/inst/tng/events/ServiceBundleCompleted" },
                    services.Requests("system/client/registration/register").Select(r => (string)r["Request"]["EndPoint"]));
                var bundle = services.Requests("system/maintenance/service_bundle").Single()["Request"];
                Assert.Equal(("bundles", "2024-01-01"), ((string)bundle["outputDirectory"], (string)bundle["targetDate"]));

                // The events are in the list as soon as Fire returns, in the order of the Fire
                // calls. The File detail comes back as the event's ServerResponse.
                services.Fire("TNG", "standin/events/ServiceBundleCompleted", new JObject { ["File"] = "bundle.zip" });
                services.Fire("TNG", "standin/events/SessionComplete");
                Assert.Equal(new[] { "ServiceBundleCompleted", "SessionComplete" }, events.Select(e => e.EventName));
                Assert.Equal("bundle.zip", (string)((JToken)events[0].ServerResponse)["File"]);

                Assert.True(tng.DeRegister(DeviceCommunicationEventType.ServiceBundleEvent, "SessionComplete").IsSuccess);
                // Fire answers with the callbacks it made. After SessionComplete is deregistered
                // it makes none, and the count stays at the two events received before.
                Assert.Empty(services.Fire("TNG", "standin/events/SessionComplete"));
                Assert.Equal(2, events.Count);
            }
        }

        [Fact]
        public void TngSecureSignatureWebhookIsRegisteredWithATokenAndCallsBack()
        {
            using (var env = new TestEnvironment())
            using (var services = new DeviceServices(env, new JObject { ["TNG"] = new JObject { ["SoftwareVersion"] = "3.5.0", ["Signature"] = Packet("tng-1", ("vacuum", 0)) } }))
            using (var container = StartProgram(env, "3.5.0"))
            {
                services.Start();
                Assert.True(container.Resolve<IDIHeartBeat>().Ping());
                var secure = container.Resolve<ISignatureEventSource>();
                var manager = (TngSecureCommunicationManager)secure;
                var events = new List<ServerEventDetail>();
                secure.OnSignatureEvent += (sender, e) => events.Add(e.ServerEventDetail);

                Assert.True(secure.RegisterForSignature().IsSuccess);
                // The recorded webhook holds the ID the process answered; the manager keeps it as
                // SignatureId and uses it later in the DELETE path.
                var webhook = services.Requests("ddi/v1/tng/webhooks/monitor/signature").Single();
                Assert.Equal(manager.SignatureId, (string)webhook["Response"]["ID"]);
                Assert.Equal("http://127.0.0.1:42830/agent/secure/inst/tng/events/Signature", (string)webhook["Request"]["Callback"]);
                // The Authorization header carries a bearer JWT. The range of 3500 to 3600 seconds
                // left fits a token issued for one hour, with some allowance for the time spent
                // before the check.
                Assert.InRange(Factory.GetJwtExpireInSeconds(((string)webhook["Authorization"]).Substring("Bearer ".Length)), 3500, 3600);

                // The full signature comes from the Signature section of the data file, here the
                // packet "tng-1".
                Assert.Equal("tng-1", PacketId(manager.GetSystemFullSignature()));

                services.Fire("TNG", "standin/webhooks/SignatureComplete", Packet("tng-2", ("vacuum", 0)));
                Assert.Equal("SignatureComplete", events.Single().EventName);
                Assert.Equal("tng-2", PacketId((TngSignatureResponse)events.Single().ServerResponse));

                // Deregistering deletes the webhook by its ID, and afterwards a SignatureComplete
                // reaches no callback.
                Assert.True(secure.DeRegisterSignature().IsSuccess);
                Assert.Equal("DELETE", (string)services.Requests("ddi/v1/tng/webhooks/" + manager.SignatureId).Single()["Method"]);
                Assert.Empty(services.Fire("TNG", "standin/webhooks/SignatureComplete"));
            }
        }

        [Fact]
        public void DeviceIntegrationSignaturesAreCollectedUploadedAndStoredWithTheirDevice()
        {
            using (var env = new TestEnvironment())
            using (var services = new DeviceServices(env, new JObject
            {
                ["CM"] = new JObject { ["Device"] = new JObject { ["ModelName"] = "Vanquish", ["Type"] = "LC", ["SerialNumber"] = "CM-1" }, ["Signature"] = Packet("cm-1", ("pressure", 0)) },
                ["GC"] = new JObject { ["Device"] = new JObject { ["ModelName"] = "TRACE", ["Type"] = "GC", ["SerialNumber"] = "GC-1" }, ["Signature"] = Packet("gc-1", ("oven", 0)) }
            }))
            {
                // The registration is stored before the program starts, so the uploads carry its
                // device ID dev-1. The process is started before the program too, so the clients
                // find it on their first check.
                Register(env);
                services.Start();
                using (var container = StartProgram(env))
                using (var db = new SQLiteConnection("Data Source=" + LocalSignaturesSqLiteConnFactory.GetDbFileName()))
                {
                    // The clients' first check runs 10 s after the start.
                    WaitUntil(() => db.ExecuteScalar<int>("SELECT Count(*) FROM signature_packet") == 2);
                    // Each packet is joined to the device the process describes. committed is 1
                    // because the upload was accepted.
                    Assert.Equal(new[] { "cm-1 Vanquish CM-1 1", "gc-1 TRACE GC-1 1" }, db.Query<string>(
                        "SELECT p.packetId || ' ' || d.deviceModel || ' ' || d.deviceSerialNumber || ' ' || p.committed FROM signature_packet p JOIN device d ON d.Id = p.deviceId ORDER BY p.packetId"));
                    var webhooks = services.Requests("ddi/v1/tng/webhooks/monitor/signature");
                    Assert.Equal(new[] { "CM", "GC" }, webhooks.Select(w => (string)w["Service"]).OrderBy(s => s));
                    Assert.All(webhooks, w => Assert.StartsWith("Bearer ", (string)w["Authorization"]));
                    Assert.All(webhooks, w => Assert.Equal("https://127.0.0.1:42828/agent/secure/inst/tng/events/Signature", (string)w["Request"]["Callback"]));

                    // Each later SignatureComplete is handled by both clients (they share the signature event
                    // source): each uploads the packet, the first one stores it.
                    var callback = services.Fire("CM", "standin/webhooks/SignatureComplete", Packet("cm-2", ("pressure", 0))).Single();
                    // The callback array reports the status as a string. The message is shown when
                    // the https callback on port 42828 fails.
                    Assert.True((string)callback["Status"] == "200", "The https callback needs the certificate that tests/run.sh binds to port 42828: " + callback["Status"]);
                    Assert.Equal(1, db.ExecuteScalar<int>("SELECT Count(*) FROM signature_packet WHERE packetId = 'cm-2'"));
                    var uploads = env.CloudCalls("SendSignaturePacket");
                    Assert.All(uploads, u => Assert.Equal("dev-1", (string)u["Request"]["deviceId"]));
                    // The IDs are sorted, so the check does not depend on which client uploads
                    // first.
                    Assert.Equal(new[] { "cm-1", "cm-2", "cm-2", "gc-1" },
                        uploads.Select(u => (string)JObject.Parse((string)u["Request"]["signaturePacketJson"])["@graph"][0]["Id"]).OrderBy(s => s));
                }
            }
        }

        /// <summary>
        /// Builds a separate container only to reach the local agent database, creates that
        /// database and inserts a registration for device dev-1. The container is disposed before
        /// the caller builds the program's own.
        /// </summary>
        private static void Register(TestEnvironment env)
        {
            using (var container = Program.BuildContainer())
            {
                var db = container.Resolve<ILocalAgentDb>();
                db.InitializeInstance();
                new LocalInstrumentRegistrationDal(db.SQLiteConnection)
                    .EncryptAndInsert(new LocalInstrumentRegistration { DeviceId = "dev-1", MasterTokenUnencrypted = "t", PrivKeyUnencrypted = "k" });
            }
        }

        [Fact]
        public void DeviceDiTypeValuesResolveTheRegisteredManagersAndEndpoints()
        {
            using (new TestEnvironment())
            using (var container = Program.BuildContainer())
            {
                var managers = container.Resolve<Func<DeviceDiType, IDeviceCommunicationManager>>();
                Assert.IsType<TngCommunicationManager>(managers(DeviceDiType.Http));
                Assert.IsType<TngSecureCommunicationManager>(managers(DeviceDiType.NetTcp));
                // NetTcp and Https resolve to one instance, so switching between them keeps the
                // same manager and its state.
                Assert.Same(managers(DeviceDiType.NetTcp), managers(DeviceDiType.Https));

                // No DeviceServices runs here, so these are the default URL settings. Either
                // secure type points the plain manager at the secure TNG URL and the https agent
                // endpoint on 42828; Http puts back the plain URL and 42830.
                var tng = (TngCommunicationBase)managers(DeviceDiType.Http);
                foreach (var secure in new[] { DeviceDiType.NetTcp, DeviceDiType.Https })
                {
                    tng.SetEndPoints(secure);
                    Assert.Equal((ConfigurationManager.AppSettings["TNGSecureUrl"], "https://127.0.0.1:42828"), (tng.BaseUri, tng.AgentEndPoint));
                }
                tng.SetEndPoints(DeviceDiType.Http);
                Assert.Equal((ConfigurationManager.AppSettings["TNGUrl"], "http://127.0.0.1:42830"), (tng.BaseUri, tng.AgentEndPoint));
            }
        }

        [Fact]
        public void HeartbeatAsksOnlyAnInstalledTngAndTakesTheTypeFromItsVersion()
        {
            using (var env = new TestEnvironment())
            using (var services = new DeviceServices(env, new JObject { ["TNG"] = new JObject { ["SoftwareVersion"] = "3.4.0" } }))
            using (var container = StartProgram(env))
            {
                services.Start();
                var heartBeat = container.Resolve<IDIHeartBeat>();
                // Without the registry key the ping fails and no system/information request
                // reaches the process, even though it runs.
                Assert.False(heartBeat.Ping());
                Assert.Empty(services.Requests("system/information"));

                // After the key is written and reloaded, registry version 3.1.0 gives NetTcp. Each
                // ping then takes the type from the version the process reports: 3.4.0 gives Http.
                env.CreateKey(TngKey).SetValue("Version", "3.1.0");
                container.Resolve<ITngConfigurationBootstrap>().LoadTngDeviceInfo();
                Assert.Equal(DeviceDiType.NetTcp, DeviceCommunicationType.DeviceType);
                Assert.True(heartBeat.Ping());
                Assert.Equal(DeviceDiType.Http, DeviceCommunicationType.DeviceType);

                // Raising the reported version from 3.4.0 to 3.4.1 is enough to move the type from
                // Http to Https.
                services.Write(new JObject { ["TNG"] = new JObject { ["SoftwareVersion"] = "3.4.1" } });
                Assert.True(heartBeat.Ping());
                Assert.Equal(DeviceDiType.Https, DeviceCommunicationType.DeviceType);
            }
        }

        [Fact]
        public void WhileTngIsDownNothingIsSentAndTheServiceBundleFails()
        {
            // The process is never started, so every URL points at a port nothing listens on.
            using (var env = new TestEnvironment())
            using (new DeviceServices(env, new JObject()))
            using (var container = StartProgram(env, "3.5.0"))
            {
                var tng = TngManager(container);
                // A failed deregistration is not buffered: RegisteredEventsRequested stays null,
                // unlike after a registration made while the service is down.
                Assert.False(tng.DeRegister(DeviceCommunicationEventType.ServiceBundleEvent, "SessionComplete").IsSuccess);
                Assert.Null(tng.RegisteredEventsRequested);
                // The service bundle throws instead of returning a failed result.
                Assert.Throws<AgentServiceException>(() => tng.GenerateServiceBundle("bundles", "2024-01-01"));

                var secure = container.Resolve<ISignatureEventSource>();
                var manager = (TngSecureCommunicationManager)secure;
                Assert.False(secure.RegisterForSignature().IsSuccess);
                // The secure calls fail without throwing: SignatureId stays null and the full
                // signature comes back with no data.
                Assert.Null(manager.SignatureId);
                Assert.Null(manager.GetSystemFullSignature().Data);
                Assert.False(secure.DeRegisterSignature().IsSuccess);
            }
        }

        [Fact]
        public void AgentEndpointForwardsOnlyTheEventsTheManagersKnow()
        {
            // No DeviceServices runs here, so the program's plain agent endpoint listens on its
            // default port 42830.
            using (var env = new TestEnvironment())
            using (var container = StartProgram(env, "3.5.0"))
            using (var http = new HttpClient())
            {
                var serverEvents = new List<string>();
                var signatureEvents = new List<string>();
                TngManager(container).OnServerEvent += (sender, e) => serverEvents.Add(e.ServerEventDetail.EventName);
                container.Resolve<ISignatureEventSource>().OnSignatureEvent += (sender, e) => signatureEvents.Add(e.ServerEventDetail.EventName);
                // Posts the JSON body, blocks on the result and returns only the status code.
                HttpStatusCode Post(string route, JObject body) =>
                    http.PostAsync("http://127.0.0.1:42830/" + route, new StringContent(body.ToString(), Encoding.UTF8, "application/json")).Result.StatusCode;

                // Calibration and SignatureStarted are accepted with 200 but reach no handler,
                // while an unknown route gets 404; neither event list grows.
                Assert.Equal(HttpStatusCode.OK, Post("agent/inst/tng/events/Calibration", new JObject()));
                Assert.Equal(HttpStatusCode.OK, Post("agent/secure/inst/tng/events/Signature", new JObject { ["EventName"] = "SignatureStarted", ["Data"] = Packet("p") }));
                Assert.Equal(HttpStatusCode.NotFound, Post("agent/inst/other", new JObject()));
                Assert.Empty(serverEvents);
                Assert.Empty(signatureEvents);
            }
        }

        [Fact]
        public void DeviceIntegrationSignatureIsCheckedAndStoredUnsentWithoutTokenOrWhenRefused()
        {
            using (var env = new TestEnvironment())
            using (var services = new DeviceServices(env, new JObject { ["CM"] = new JObject { ["Device"] = new JObject { ["ModelName"] = "Vanquish", ["Type"] = "LC", ["SerialNumber"] = "CM-1" } } }))
            using (var container = StartProgram(env))
            {
                // The client is built directly against the CM secure URL and shares the
                // container's signature event source, manager, database and token utility.
                var client = new DICommunicationBase(container.Resolve<IProgressNotifier>(), ConfigurationManager.AppSettings["CMSecureUrl"], "CMDI",
                    container.Resolve<ISignatureEventSource>(), container.Resolve<ISignatureManager>(), container.Resolve<ISignatureDb>(), container.Resolve<ITokenUtilityWrapper>());
                var headers = new List<HeaderValue>();
                // Before the process runs, the registration is buffered and the full signature has
                // no data.
                Assert.Equal("DI Service not alive, buffering request", client.RegisterForSignature(headers).ErrorMessage);
                Assert.Null(client.GetSystemFullSignature(headers).Data);

                services.Start();
                var json = new Brimerel.Adapt.Signature.Contracts.SerializationHelper.JsonHelper();
                TngSignatureResponse Response(JObject packet) => new TngSignatureResponse { Data = json.Deserialize<SignaturePacket>(packet.ToString()) };
                var db = container.Resolve<ISignatureDb>().SQLiteConnection;

                // A packet without an adapt:Signature node is only logged and stores no row, since
                // just two packets are in the table at the end.
                client.SendSignature(new TngSignatureResponse { Data = new SignaturePacket() });
                Assert.Contains("holds no \"adapt:Signature\" node", env.Log);
                // With no registration there is no device ID, so no upload is made, but the packet
                // is still stored with committed 0.
                client.SendSignature(Response(Packet("unregistered", ("pressure", 0))));
                Assert.Empty(env.CloudCalls("SendSignaturePacket"));

                // The registration is inserted after the container started, so the settings are
                // loaded again before the next send.
                Register(env);
                container.Resolve<AgentSettingsManager>().LoadSettings();
                // The cloud answers false to SendSignaturePacket, so the upload is made once and
                // the packet stays uncommitted.
                env.WriteCloudData(@"{""SendSignaturePacket"": false}");
                client.SendSignature(Response(Packet("refused", ("pressure", 0))));
                Assert.Single(env.CloudCalls("SendSignaturePacket"));

                // Both packets point at device row 1 and only one device row exists, so the second
                // store used the same device.
                Assert.Equal(new[] { "refused 0 1", "unregistered 0 1" },
                    db.Query<string>("SELECT packetId || ' ' || committed || ' ' || deviceId FROM signature_packet ORDER BY packetId"));
                Assert.Equal(1, db.ExecuteScalar<int>("SELECT Count(*) FROM device"));
            }
        }

        [Fact]
        public void SignatureRetentionKeepsPacketsWithRecentItemsAndProtectsOnlyTheCurrentNewest()
        {
            using (var env = new TestEnvironment())
            {
                var json = new Brimerel.Adapt.Signature.Contracts.SerializationHelper.JsonHelper();
                // Opens the signature database outside the program, adds a device, inserts each
                // packet as committed and closes the database before the program starts.
                void Store(params JObject[] packets)
                {
                    using (var signatureDb = new SignatureDb())
                    {
                        signatureDb.InitializeInstance(new ProgressNotifier());
                        var device = signatureDb.SignatureDataManager.InsertDeviceDataIntoDB("Orbitrap", "MS", "1");
                        foreach (var packet in packets)
                        {
                            signatureDb.SignatureDataManager.InsertSigDataIntoDB(json.Deserialize<SignaturePacket>(packet.ToString()), 1, device);
                        }
                    }
                }
                // Lists the remaining item references as packetId:specification.
                IEnumerable<string> Items(IContainer container) => container.Resolve<ISignatureDb>().SQLiteConnection
                    .Query<string>("SELECT packetId || ':' || specification FROM signature_item_ref ORDER BY packetId, specification");

                // On the first start, the 90-day vacuum item of "mixed" goes while its 1-day spray
                // item keeps the packet. The 60-day "at-window" item stays. "lonely" keeps its
                // 90-day pressure item because it is the newest pressure packet.
                Store(Packet("mixed", ("vacuum", 90), ("spray", 1)), Packet("recent", ("vacuum", 1)),
                      Packet("at-window", ("humidity", 60)), Packet("newer", ("humidity", 1)), Packet("lonely", ("pressure", 90)));
                using (var container = StartProgram(env))
                {
                    Assert.Equal(new[] { "at-window:humidity", "lonely:pressure", "mixed:spray", "newer:humidity", "recent:vacuum" }, Items(container));
                }

                // A newer pressure packet, 80 days old, takes that protection over.
                Store(Packet("newer-pressure", ("pressure", 80)));
                using (var container = StartProgram(env))
                {
                    // On the next start "lonely" loses its pressure item and, with no items left,
                    // its packet row too.
                    Assert.Equal(new[] { "at-window:humidity", "mixed:spray", "newer:humidity", "newer-pressure:pressure", "recent:vacuum" }, Items(container));
                    Assert.DoesNotContain("lonely", container.Resolve<ISignatureDb>().SQLiteConnection.Query<string>("SELECT packetId FROM signature_packet"));
                }
            }
        }

        /// <summary>
        /// The device services stand-in (stubs/DeviceServices) as a process in the test's folder, on free
        /// ports that the app settings name for the test (other tests' clients keep the default ones).
        /// </summary>
        private sealed class DeviceServices : IDisposable
        {
            /// <summary>
            /// The four URL settings that this class replaces with free ports for one test and
            /// restores on Dispose.
            /// </summary>
            private static readonly string[] UrlKeys = { "TNGUrl", "TNGSecureUrl", "CMSecureUrl", "GCSecureUrl" };
            /// <summary>
            /// One client shared by all instances, used only for control routes.
            /// </summary>
            private static readonly HttpClient Http = new HttpClient();
            private readonly Dictionary<string, string> _urls;
            /// <summary>
            /// Setting values read before they were replaced. Dispose writes them back even if
            /// Start was never called.
            /// </summary>
            private readonly (string, string)[] _previous;
            private readonly string _folder;
            /// <summary>
            /// Null until Start, and Dispose kills it only while it runs.
            /// </summary>
            private Process _process;

            public DeviceServices(TestEnvironment env, JObject data)
            {
                _folder = env.Folder;
                // Binding to port 0 lets the system pick a free port. The four listeners are open
                // at the same time, so their ports differ, and they are stopped before the process
                // binds them.
                var listeners = UrlKeys.Select(k => new TcpListener(IPAddress.Loopback, 0)).ToList();
                listeners.ForEach(l => l.Start());
                // Each base URL ends with a slash, so routes are appended without one.
                _urls = UrlKeys.Zip(listeners, (key, l) => (key, "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port + "/")).ToDictionary(u => u.Item1, u => u.Item2);
                listeners.ForEach(l => l.Stop());
                // Read before SetAppSettings overwrites them. The settings must be written before
                // the program's container is built, so this object is created before StartProgram.
                _previous = UrlKeys.Select(k => (k, ConfigurationManager.AppSettings[k])).ToArray();
                TestEnvironment.SetAppSettings(_urls.Select(u => (u.Key, u.Value)).ToArray());
                Write(data);
            }

            /// <summary>Writes the data file (the stand-in reads it again on every request); a section without Urls gets the test's.</summary>
            public void Write(JObject data)
            {
                // TNG is served on both its plain and its secure URL, CM and GC only on their
                // secure one.
                var urls = new Dictionary<string, string[]>
                {
                    ["TNG"] = new[] { _urls["TNGUrl"], _urls["TNGSecureUrl"] }, ["CM"] = new[] { _urls["CMSecureUrl"] }, ["GC"] = new[] { _urls["GCSecureUrl"] }
                };
                foreach (var section in data.Properties().Where(p => urls.ContainsKey(p.Name)))
                {
                    // A section that names its own Urls keeps them, which lets a test make TNG
                    // answer on one URL only. Sections with other names are written unchanged, and
                    // the object passed in is itself changed.
                    section.Value["Urls"] = section.Value["Urls"] ?? new JArray(urls[section.Name]);
                }
                File.WriteAllText(Path.Combine(_folder, "device-services.json"), data.ToString());
            }

            public void Start()
            {
                // DeviceServices.exe lies beside the test assembly and runs under mono, with the
                // test folder as working directory, so the relative data file name and the record
                // file resolve there.
                var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DeviceServices.exe");
                _process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" device-services.json")
                {
                    WorkingDirectory = _folder, UseShellExecute = false, RedirectStandardOutput = true
                });
                string line;
                // Reads output until the process prints Ready; if output ends first, line is null
                // and the assert fails.
                while ((line = _process.StandardOutput.ReadLine()) != null && line != "Ready")
                {
                }
                Assert.Equal("Ready", line);
            }

            /// <summary>Asks the service to call back its registrations (control route); answers the callbacks made.</summary>
            public JArray Fire(string service, string route, JObject details = null)
            {
                // TNG control routes go to its plain URL and other services' to their secure one,
                // e.g. "CM" uses CMSecureUrl.
                var url = (service == "TNG" ? _urls["TNGUrl"] : _urls[service + "SecureUrl"]) + route;
                // Without details the body is empty.
                var content = new StringContent(details?.ToString() ?? "", Encoding.UTF8, "application/json");
                // Blocks until the process answers with the JSON array of callbacks it made.
                return JArray.Parse(Http.PostAsync(url, content).Result.Content.ReadAsStringAsync().Result);
            }

            /// <summary>The requests the services recorded on a path, oldest first.</summary>
            public List<JObject> Requests(string path)
            {
                // A missing record file means no request yet and gives an empty list. Only entries
                // whose Path matches exactly are kept.
                var file = Path.Combine(_folder, "device-services-record.jsonl");
                return (File.Exists(file) ? File.ReadAllLines(file) : new string[0])
                    .Select(JObject.Parse).Where(r => (string)r["Path"] == path).ToList();
            }

            public void Dispose()
            {
                // The process is killed only if it was started and is still running. Waiting for
                // the exit means it no longer holds its ports or files when the environment is
                // cleaned up.
                if (_process != null && !_process.HasExited)
                {
                    _process.Kill();
                    _process.WaitForExit();
                }
                // Puts back the URL settings read in the constructor.
                TestEnvironment.SetAppSettings(_previous);
            }
        }
    }
}
