/*
 * Drives the running agent through its status push to the cloud, with the cloud's replies scripted
 * through TestEnvironment.WriteCloudData and every outgoing call read back through CloudCalls.
 * Each test gets a fresh container and local SQLite database, seeded with one registration and two
 * linked users before Program.Start. The steps run in a fixed order: the environment exists first
 * as a field, the database schema is initialized, rows are inserted, and only then does the agent
 * start. Each test scripts a reply, triggers PushStatus or a manager call, and then checks
 * recorded calls, the log, the database or static settings.
 */
using System;
using System.Linq;
using Autofac;
using Brimerel.Agent.InstrumentConfigReporter;
using Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite;
using Brimerel.Agent.Service.Contracts.InstrumentConfigReporter;
using Brimerel.Agent.Service.Contracts.ServiceBundle;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Host;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Inst;
using Dapper;
using Xunit;

namespace Agent.InstrumentConfigReporter.Tests
{
    /// <summary>What the agent does with the cloud's answers to its status push.</summary>
    public class CloudAnswerTests : IDisposable
    {
        /// <summary>
        /// A field initializer runs before the constructor body, so the test environment is in
        /// place before Program.BuildContainer resolves anything; Dispose tears it down after the
        /// container.
        /// </summary>
        private readonly TestEnvironment _env = new TestEnvironment();
        private readonly IContainer _container;
        private readonly ILocalAgentDb _db;

        public CloudAnswerTests()
        {
            // InstrumentSystemType is static and so outlives earlier tests; clearing it keeps the
            // value detected in an earlier test out of this container.
            InstrumentConfigSystem.InstrumentSystemType = null;
            _container = Program.BuildContainer();
            _db = _container.Resolve<ILocalAgentDb>();
            // The schema must exist before the DAL inserts below, which all go through this
            // database's connection.
            _db.InitializeInstance();
            // The registration gives the agent a device id and token; the dashboard test expects
            // this "dev-1" back as deviceId, and the unauthorized-token test expects this row to
            // be deleted.
            new LocalInstrumentRegistrationDal(_db.SQLiteConnection).EncryptAndInsert(new LocalInstrumentRegistration
                { DeviceId = "dev-1", MasterTokenUnencrypted = "master", PrivKeyUnencrypted = "", RegisteredByUserName = "alice", RegisteredByPrincipalId = "p-1", InstrumentName = "Orbitrap" });
            // The administrator is linked without IsActive; the user-access test expects it to
            // become the active user once the other user is dropped.
            _db.LinkedUserDal.Insert(new LocalLinkedUser { UserName = "alice", PrincipalId = "p-1", Role = LocalInstUserRole.Administrators });
            // The second user is active and gets settings rows, so the user-access test can check
            // that unlinking removes both its link and its UserSettings rows.
            _db.LinkedUserDal.Insert(new LocalLinkedUser { UserName = "bob", PrincipalId = "p-2", Role = LocalInstUserRole.Users, IsActive = true });
            _db.UserSettingsDal.InsertDefaultSettingsForNewuser("bob");
            // Started only after seeding, so that startup already sees a registered agent.
            Program.Start(_container);
        }

        public void Dispose()
        {
            // The container is disposed before the environment it runs against.
            _container.Dispose();
            _env.Dispose();
        }

        private void PushStatus()
        {
            // An empty state is enough to make the agent call Update, and commands in that call's
            // reply are then handled.
            _container.Resolve<IUpdateInstrumentStatusOnCloud>().SendUpdateState(new UpdateInstrumentState());
        }

        /// <summary>
        /// Builds one command message as JSON. The doubled braces in the verbatim interpolated
        /// string become literal braces, the type is the enum name, RequestedTime is Unix seconds,
        /// and data is inserted raw, so it must already be valid JSON.
        /// </summary>
        private static string Command(long id, CommandType type, DateTime requested, string data)
        {
            return $@"{{""Id"": {{""MessageId"": {id}}}, ""InstCommand"": {{""Type"": ""{type}"", ""RequestedBy"": ""carol"", ""RequestedByPrincipalId"": ""p-3"",
                ""RequestedTime"": {new DateTimeOffset(requested).ToUnixTimeSeconds()}, ""Data"": {data}}}}}";
        }

        private void AnswerUpdateWith(params string[] commands)
        {
            // The user list in the reply names only the administrator's principal, so any other
            // linked user is one the cloud no longer lists.
            _env.WriteCloudData($@"{{""Update"": {{""IsSuccess"": true, ""Result"": {{""InstCommandMessages"": [{string.Join(",", commands)}]}}}},
                ""Security_ListInstrumentUsersFromCloud"": {{""IsSuccess"": true, ""Result"": {{""Users"": [{{""PrincipalId"": ""p-1"", ""UserName"": ""alice"", ""UserRole"": ""SysadexLocalAdmin""}}]}}}}}}");
        }

        [Fact]
        public void CommandsInTheStatusReplyAreRunOrRefused()
        {
            // Three commands with rising ids: a service bundle that should run, an acquisition
            // command that should be refused, and a user-access command that makes the agent fetch
            // the user list.
            AnswerUpdateWith(
                Command(41, CommandType.ServiceBundleRequest, DateTime.UtcNow, @"{""ServiceBundleRequest"": {""RequestTargetDay"": ""2026-12-01T00:00:00""}}"),
                Command(42, CommandType.Acquisition, DateTime.UtcNow, @"{""AcquisitionCommand"": ""Pause""}"),
                Command(43, CommandType.UserAccess, DateTime.UtcNow, "{}"));
            PushStatus();

            // Commands run on other threads after the push returns, so the test polls for the two
            // resulting cloud calls.
            FoundationRun.WaitFor(() => _env.CloudCalls("GenerateServiceBundleRequest").Count == 1 && _env.CloudCalls("Security_ListInstrumentUsersFromCloud").Count == 1);
            var bundle = _env.CloudCalls("GenerateServiceBundleRequest").Single()["Request"];
            Assert.Equal("carol", (string)bundle["requestedByUserName"]);
            // The target day from the command data reaches serviceBundleArgs as a DateTime.
            Assert.Equal(new DateTime(2026, 12, 1), (DateTime)bundle["serviceBundleArgs"]["RequestTargetDay"]);
            Assert.Contains("remote commands are disabled", _env.Log);
            // The stored last-seen id is the highest of the three, 43, even though command 42 was
            // refused.
            Assert.Equal(43, _db.LocalLastSeenCommandDal.Load().CommandId);

            // With an empty reply, the next push only reports progress; it must carry 43 as
            // LastCommandSeenByAgent.
            _env.WriteCloudData("{}");
            PushStatus();
            Assert.Equal(43, (long)_env.CloudCalls("Update").Last()["Request"]["LastCommandSeenByAgent"]);
        }

        [Fact]
        public void CommandsOlderThanFiveMinutesAreNotRun()
        {
            // Requested ten minutes ago, which is past the five-minute limit in the test's name.
            AnswerUpdateWith(Command(50, CommandType.ServiceBundleRequest, DateTime.UtcNow.AddMinutes(-10), @"{""ServiceBundleRequest"": {}}"));
            PushStatus();
            Assert.Empty(_env.CloudCalls("GenerateServiceBundleRequest"));
            // A stale command is still answered: one logbook entry and one execution status of
            // Failed, with no bundle generated.
            Assert.Single(_env.CloudCalls("AddLogBookEntryForSBUpload"));
            Assert.Equal((int)ServiceBundleState.Failed, (int)_env.CloudCalls("SendExecutionStatus").Single()["Request"]["state"]);
        }

        [Fact]
        public void UsersTheCloudNoLongerListsAreUnlinkedAndTheAdminBecomesActive()
        {
            AnswerUpdateWith(Command(60, CommandType.UserAccess, DateTime.UtcNow, "{}"));
            PushStatus();
            // Unlinking happens off the push thread, so both the user removal and the active-user
            // change are awaited.
            FoundationRun.WaitFor(() => _db.LinkedUserDal.GetLinkedUserByUserName("bob") == null);
            FoundationRun.WaitFor(() => IcAgentSettings.Instance.ActiveSysadexUsername == "alice");
            Assert.Equal("alice", _db.LinkedUserDal.GetActiveUser().UserName);
            // Raw SQL through Dapper confirms the removed user's settings rows are gone as well.
            Assert.Equal(0, _db.SQLiteConnection.ExecuteScalar<int>("SELECT Count(*) FROM UserSettings WHERE UserName='bob'"));
        }

        [Fact]
        public void AnUnauthorizedTokenUnregistersTheAgent()
        {
            // Seeds every kind of local data that unregistering should clear or keep, so the
            // asserts below can tell which is which.
            _db.SerialNumberManualDal.Replace(new SerialNumberManual { SerialNumber = "M1" });
            _db.LocalAppStateDal.Upsert(new AppStateItem { Key = "SentIsInstalledEvent", Value = "1" });
            _db.LocalAppStateDal.Upsert(new AppStateItem { Key = "Other", Value = "x" });
            _db.BufferedMessageDal.InsertMessage(new AddInstrumentEvent());
            // Both the status push and the user-list call fail with the same token error.
            _env.WriteCloudData(@"{""Update"": {""IsSuccess"": false, ""ErrorDetail"": ""Instrument token not authorized""},
                ""Security_ListInstrumentUsersFromCloud"": {""IsSuccess"": false, ""ErrorDetail"": ""Instrument token not authorized""}}");
            PushStatus();

            // The static token is cleared, along with the registration row, the last-seen command
            // (reset to -1), the manual serial, linked users, the active user name and buffered
            // messages.
            Assert.Null(ICAgentSettingsInstance.Token);
            Assert.Null(new LocalInstrumentRegistrationDal(_db.SQLiteConnection).Get());
            Assert.Equal(-1, _db.LocalLastSeenCommandDal.Load().CommandId);
            Assert.Null(_db.SerialNumberManualDal.Get());
            Assert.Empty(_db.LinkedUserDal.ListLinkedUsers());
            Assert.Equal("", IcAgentSettings.Instance.ActiveSysadexUsername);
            Assert.Empty(_db.BufferedMessageDal.GetNonSynchronizedMessages());
            // Only the SentIsInstalledEvent key keeps its value; the other app-state key survives
            // as a row but with a null value.
            Assert.Equal("1", _db.LocalAppStateDal.GetByKey("SentIsInstalledEvent").Value);
            Assert.Null(_db.LocalAppStateDal.GetByKey("Other").Value);
            // The cast to the concrete timer is needed to read IsTimerRunning, which must be false
            // after unregistering.
            Assert.False(((Acquisition.InstrumentStatusTimer)_container.Resolve<IInstrumentStatusTimer>()).IsTimerRunning);
        }

        [Fact]
        public void TheClassicPlatformSkipsTheUserAccessCheck()
        {
            // FeatureToggle.SysadexPlatform is static, so this setting reaches every later use in
            // the process.
            FeatureToggle.SysadexPlatform = SysadexInstrumentPlatform.Classic;
            _container.Resolve<Logic.ICheckUserAccessManager>().CheckUserAccessValidity();
            Assert.Empty(_env.CloudCalls("Security_ListInstrumentUsersFromCloud"));
        }

        [Fact]
        public void TheDashboardShowsEachSuccessfulStatusUpdate()
        {
            // The stored configuration row supplies the serial number the dashboard call must
            // carry.
            _db.LocalInstrumentConfigurationDal.DeleteAllAndInsert(new[] { new LocalInstrumentConfiguration { Id = "Exploris", InstrumentType = "MS", InstrumentNameDisplay = "Orbitrap Exploris 480", SerialNumber = "SN9" } }.ToList());
            _container.Resolve<IUpdateInstrumentStatusOnCloud>().SendUpdateState(new UpdateInstrumentState
            {
                RunManagerStatus = new RunManagerStatus { Status = "Acquiring", StatusSummary = RunStateSummary.Running },
                AcqQueue = new AcqQueue { Queue_SamplesCompleted = 2, Queue_SamplesTotal = 5 },
                UpdateRuntimeEstimate = new UpdateRuntimeEstimate { RuntimeEstimate = new RuntimeEstimate { RemainingExpectedDuration = 2.5 } }
            });
            var state = _env.CloudCalls("UpdateInstrumentState").Single()["Request"];
            Assert.Equal("dev-1", (string)state["deviceId"]);
            Assert.Equal("SN9", (string)state["serialNumber"]);
            // RemainingExpectedDuration 2.5 arrives as remainingTime 150, scaled by 60.
            Assert.Equal(150, (long)state["remainingTime"]);
            // The queue text is completed/total: 2 and 5 give "2/5".
            Assert.Equal("2/5", (string)state["currentSampleQueue"]);
            Assert.Equal("RUNNING", (string)state["status"]);
            Assert.Equal("BLUE", (string)state["processStatusColor"]);

            var settings = _container.Resolve<AgentSettingsManager>();
            // With IsAlmanacEnabled off, the device-connect update reports DISABLED; the settings
            // are reset to defaults afterwards so later tests see the default values.
            ICAgentSettingsInstance.InstSettings.IsAlmanacEnabled = false;
            _container.Resolve<Acquisition.IDeviceConnectInstrumentState>().UpdateDCInstrumentStateToDashboard(new UpdateInstrumentState());
            Assert.Equal("DISABLED", (string)_env.CloudCalls("UpdateInstrumentState").Last()["Request"]["status"]);
            settings.SetInstrumentSettingsToDefault();
        }

        [Fact]
        public void CommandsAreDroppedWhileDeviceConnectIsDown()
        {
            // DeviceConnect reports disconnected for this device, while the Update reply still
            // carries a service bundle command.
            _env.WriteCloudData($@"{{""DeviceConnect"": {{""IsConnected"": false, ""DeviceId"": ""dev-1""}},
                ""Update"": {{""IsSuccess"": true, ""Result"": {{""InstCommandMessages"": [{Command(70, CommandType.ServiceBundleRequest, DateTime.UtcNow, @"{""ServiceBundleRequest"": {}}")}]}}}}}}");
            PushStatus();
            // One Renew call, no dashboard update, and a last-seen id still at 0 show that the
            // command was dropped without being seen.
            Assert.Single(_env.CloudCalls("Renew"));
            Assert.Empty(_env.CloudCalls("UpdateInstrumentState"));
            Assert.Equal(0, _db.LocalLastSeenCommandDal.Load().CommandId);
        }

        [Fact]
        public void SerialNumbersCheckedFromTheUserSideAreStoredAndSent()
        {
            var changed = 0;
            // Counts InstConfigChanged notifications; exactly one is expected from a successful
            // validation.
            _container.Resolve<ProgressNotifier>().InstConfigChanged += list => changed++;
            _env.WriteCloudData(@"{""ValidateSerialNumber"": {""IsSuccess"": true, ""Result"": [
                {""InventoryRecordFound"": true, ""InventoryTarget"": {""ReportedProductModel"": ""Orbitrap Exploris 480"", ""SerialNumber"": ""SN9"",
                 ""ProductFamily"": ""Orbitrap"", ""MaterialNumber"": ""BRE1234"", ""WarrantyEndDate"": ""2030-01-31""}}]}}");
            var instruments = new[] { new LocalInstrumentConfiguration { Id = "Exploris", InstrumentType = "MS", InstrumentNameDisplay = "Orbitrap Exploris 480", SerialNumber = "SN9", IsEditable = true } }.ToList();

            // ValidateSerialNumber returns a tuple; a null error means the cloud accepted the
            // check.
            var (result, error) = _container.Resolve<IValidateInstrumentSerialNumberManager>().ValidateSerialNumber(instruments, isTriggeredFromUi: true);

            Assert.Null(error);
            var stored = _db.LocalInstrumentConfigurationDal.Get().Single();
            Assert.True(stored.SerialNumberFound);
            Assert.Equal("BRE1234", stored.MaterialId);
            // Only the date part is compared, since the stored value may carry a time of day.
            Assert.Equal(new DateTime(2030, 1, 31), stored.WarrantyExpirationDate.Date);
            Assert.Equal("SN9", (string)_env.CloudCalls("UpdateConfiguredInstruments").Single()["Request"]["MSSerialNumber"]);
            Assert.Single(_env.CloudCalls("RefreshSymptomCodes"));
            Assert.Equal(1, changed);
        }
    }
}
