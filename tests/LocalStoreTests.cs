/*
 * Exercises the local store DALs one at a time on a freshly initialized database. The constructor
 * builds a TestEnvironment and a container, resolves `ILocalAgentDb` and calls
 * `InitializeInstance`. `Dispose` releases the container before the environment. Each test writes
 * through a DAL and reads back, pinning down its keep-or-replace rules: upsert by key, replace-all
 * stores, updates that blank fields, and the nine-measurement cap of the run-time logic. Some DALs
 * come from `ILocalAgentDb`; others are built directly on its `SQLiteConnection`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Agent.InstrumentConfigReporter.Logic;
using Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite;
using Brimerel.Agent.Service.Contracts.Models;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.ICSCommon.Model;
using Brimerel.ICSCommon.Model.Inst;
using Brimerel.ICSCommon.Model.SymptomCode;
using Dapper;
using Xunit;

namespace Agent.InstrumentConfigReporter.Tests
{
    /// <summary>The local stores keep what they are given, by the rules of their SQL.</summary>
    public class LocalStoreTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance of the class for each test, so every test gets its own
        /// environment and its own database file.
        /// </summary>
        private readonly TestEnvironment _env = new TestEnvironment();
        private readonly IContainer _container = Program.BuildContainer();
        private readonly ILocalAgentDb _db;

        public LocalStoreTests()
        {
            _db = _container.Resolve<ILocalAgentDb>();
            _db.InitializeInstance();
        }

        /// <summary>
        /// The container, which holds the database connection, is disposed before the environment
        /// it was built in.
        /// </summary>
        public void Dispose()
        {
            _container.Dispose();
            _env.Dispose();
        }

        [Fact]
        public void InstrumentConfigurationAndHistory()
        {
            var dal = _db.LocalInstrumentConfigurationDal;
            dal.DeleteAllAndInsert(new List<LocalInstrumentConfiguration>
            {
                new LocalInstrumentConfiguration { Id = "Exploris", InstrumentType = "MS", SerialNumber = "SN1", IsEditable = true, ServiceProvider = "Lab" },
                new LocalInstrumentConfiguration { Id = "SiiXcalibur", InstrumentType = "LC", Type = "Pump", SerialNumber = "SN2", InstKey = "LC:GC module" },
            });
            // Each lookup picks a different row: the first mass spec finds the MS row, the LC pump
            // lookup the LC row with `Type` Pump, and the GC module lookup the row with that
            // `InstKey`.
            Assert.Equal("Exploris", dal.GetFirstMassSpec().Id);
            Assert.Equal("SN2", dal.GetAutopopulatedLcPump().SerialNumber);
            Assert.Equal("SiiXcalibur", dal.GetGCModules().Id);

            // Only editable rows lose their serial number; every row loses its service provider.
            dal.UpdateSerialNumberAndServiceProvider();
            // `Get` returns rows in insertion order. Exploris was editable, so its serial number
            // becomes empty, while SN2 on the non-editable row stays.
            Assert.Equal(new[] { "", "SN2" }, dal.Get().Select(m => m.SerialNumber));
            Assert.All(dal.Get(), m => Assert.Equal("", m.ServiceProvider));

            // The row with the excepted Id survives and every other row is replaced by the new
            // list. The survivor is read back first, then Vanquish.
            dal.DeleteAndInsertInstrumentExceptId(new List<LocalInstrumentConfiguration> { new LocalInstrumentConfiguration { Id = "Vanquish" } }, "SiiXcalibur");
            Assert.Equal(new[] { "SiiXcalibur", "Vanquish" }, dal.Get().Select(m => m.Id));

            var history = _db.LocalInstrumentConfigurationHistoryDal;
            var row = new LocalInstrumentConfigurationHistory { SerialNumber = "SN1", InstrumentNameDisplay = "Exploris", ServiceProvider = "A", WarrantyExpirationDate = new DateTime(2030, 1, 1) };
            // The second call has the same serial number and display name, so it updates in place.
            // Exactly one row remains, with `ServiceProvider` B and the warranty date unchanged.
            history.InsertOrUpdateInstrumentConfigurationHistory(row);
            row.ServiceProvider = "B";
            history.InsertOrUpdateInstrumentConfigurationHistory(row);
            var stored = history.GetInstrumentConfigurationHistoryBySerialNumberAndModel("SN1", "Exploris").Single();
            Assert.Equal("B", stored.ServiceProvider);
            Assert.Equal(new DateTime(2030, 1, 1), stored.WarrantyExpirationDate);
        }

        [Fact]
        public void LinkedUsersAndTheirSettings()
        {
            var users = _db.LinkedUserDal;
            users.Insert(new LocalLinkedUser { UserName = "bob", PrincipalId = "p-2", Role = LocalInstUserRole.Users });
            users.Insert(new LocalLinkedUser { UserName = "alice", PrincipalId = "p-1", Role = LocalInstUserRole.Administrators });
            // bob was inserted first and is the active user until `UpdateActiveUser` switches to
            // the named user.
            Assert.Equal("bob", users.GetActiveUser().UserName);
            users.UpdateActiveUser("alice");
            Assert.Equal("alice", users.GetActiveUser().UserName);
            Assert.Equal("alice", users.GetFirstAdminUser().UserName);
            // The role is passed as text. The second call uses a misspelled role name and must not
            // undo the first, so `GetAdminUsers` (which leaves out the named user) returns only
            // bob.
            users.UpdateUserRole("p-2", "Administrators");
            users.UpdateUserRole("p-2", "Adminstrators");
            Assert.Equal(new[] { "bob" }, users.GetAdminUsers("alice").Select(u => u.UserName));

            // The number is stored on bob's row, and bob is then made the service contact
            // provider; `GetServiceContactInfo` reads that number back.
            users.UpdateServiceContactNumber(new UpdateLocalUserContactNumber { UserName = "bob", ContactNumber = "555" });
            users.UpdateServiceContactProvider("bob");
            Assert.Equal("555", users.GetServiceContactInfo().ContactNumber);

            var settings = _db.UserSettingsDal;
            settings.InsertDefaultSettingsForNewuser("alice");
            var aliceSettings = settings.Load("alice");
            Assert.NotNull(aliceSettings);
            // Updating a user who already has settings keeps one row for that user instead of
            // adding a second.
            settings.Update("alice", aliceSettings);
            Assert.Equal(1, _db.SQLiteConnection.ExecuteScalar<int>("SELECT Count(*) FROM UserSettings WHERE UserName='alice'"));
            // Settings are removed before the user they belong to. After `DeleteByUserName`, the
            // lookup by name returns null.
            settings.DeleteSettingsforUser("alice");
            users.DeleteByUserName("alice");
            Assert.Null(users.GetLinkedUserByUserName("alice"));
        }

        [Fact]
        public void InstrumentSettingsAreCreatedOnFirstLoadAndTakeTheOldAlmanacKey()
        {
            // No instrument settings row exists at first. `Load` creates it, taking
            // `IsAlmanacEnabled` from the `AlmanacEnabled` app-state key, and `Get` then returns
            // the created row.
            Assert.Null(_db.InstSettingsDal.Get());
            _db.LocalAppStateDal.Upsert(new AppStateItem { Key = "AlmanacEnabled", Value = "False" });
            Assert.False(_db.InstSettingsDal.Load().IsAlmanacEnabled);
            // `GetByKey` for a cleared key still returns an item, with a null `Value`, so callers
            // check `Value` instead of the item.
            Assert.Null(_db.LocalAppStateDal.GetByKey("AlmanacEnabled").Value);
            Assert.False(_db.InstSettingsDal.Get().IsAlmanacEnabled);
        }

        [Fact]
        public void AppStateAndCommandsAndSerialAndSoftware()
        {
            _db.LocalAppStateDal.Upsert(new AppStateItem { Key = "SentIsInstalledEvent", Value = "1" });
            _db.LocalAppStateDal.Upsert(new AppStateItem { Key = "Other", Value = "a" });
            // A second upsert on the same key replaces the value, so Other reads b.
            _db.LocalAppStateDal.Upsert(new AppStateItem { Key = "Other", Value = "b" });
            Assert.Equal("b", _db.LocalAppStateDal.GetByKey("Other").Value);
            // Every key except `SentIsInstalledEvent` is cleared, so Other reads null while the
            // installed flag keeps its value 1.
            _db.LocalAppStateDal.DeleteExceptAppStateIsInstalled();
            Assert.Null(_db.LocalAppStateDal.GetByKey("Other").Value);
            Assert.Equal("1", _db.LocalAppStateDal.GetByKey("SentIsInstalledEvent").Value);

            // The last seen command and the last received command are separate stores: 42 and 7
            // are each read back from their own.
            _db.LocalLastSeenCommandDal.Save(42);
            Assert.Equal(42, _db.LocalLastSeenCommandDal.Load().CommandId);
            var received = new LocalLastReceivedCommandDal(_db.SQLiteConnection);
            received.Update(new LastReceivedCommand(7));
            Assert.Equal(7, received.Get().CommandId);

            _db.SerialNumberManualDal.Replace(new SerialNumberManual { SerialNumber = "A" });
            // `Replace` keeps only the latest serial number, so B replaces A.
            _db.SerialNumberManualDal.Replace(new SerialNumberManual { SerialNumber = "B" });
            Assert.Equal("B", _db.SerialNumberManualDal.Get().SerialNumber);

            // `ReplaceAll` swaps in the whole list, leaving the single entry with version 3.1.
            _db.LocalInstalledSoftwareDal.ReplaceAll(new List<LocalInstalledSoftware> { new LocalInstalledSoftware { SoftwareName = "Foundation", Version = "3.1" } });
            Assert.Equal("3.1", _db.LocalInstalledSoftwareDal.Get().Single().Version);
        }

        [Fact]
        public void UploadsServiceBundlesSymptomCodesAndRiskyExtensions()
        {
            var uploads = new LocalUploadRequestDal(_db.SQLiteConnection);
            // `Insert` returns the new request's id, which `UpdateIsCompleted` then needs. Once
            // completed, the request drops out of the pending count and the next-upload query.
            var id = uploads.Insert(new LocalUploadRequest { SourceFullFilePath = "a.raw", UploadTarget = "Cloud" });
            Assert.Equal(1, uploads.CountPendingUploadRequests());
            uploads.UpdateIsCompleted(id, null, "{}");
            Assert.Null(uploads.GetNextUploadFile());

            var bundles = new LocalServiceBundleHistoryDal(_db.SQLiteConnection);
            bundles.InsertServiceBundleHistory(new LocalServiceBundleHistory { RequestId = "r1", ServiceBundleName = "sb.zip", ServiceBundleStatus = "Pending" });
            // The row is moved to Completed before the pending delete runs. It survives because
            // that delete only removes rows still pending for the request.
            bundles.UpdateServiceBundleHistory("r1", "Completed", true, DateTime.UtcNow, null, null, null);
            bundles.DeletePendingServiceBundleHistory("r1");
            var bundle = bundles.GetServiceBundleHistoryBySbFileName("sb.zip");
            Assert.Equal("Completed", bundle.ServiceBundleStatus);
            Assert.True(bundle.IsUploaded);

            var symptoms = new LocalSymptomCodeDal(_db.SQLiteConnection);
            // Each row maps one list of codes to several material ids. L2 holds quotes and a
            // backslash to show the codes round-trip unchanged, and L3 has an empty list.
            symptoms.InsertSymptomCodes(new List<SymptomCode> { new SymptomCode { SymptomListId = "L1", SymptomCodes = new List<string> { "a", "b" }, MaterialIds = new List<string> { "M1", "M2" } },
                new SymptomCode { SymptomListId = "L2", SymptomCodes = new List<string> { "say \"hi\"", @"C:\bin" }, MaterialIds = new List<string> { "M4" } },
                new SymptomCode { SymptomListId = "L3", SymptomCodes = new List<string>(), MaterialIds = new List<string> { "M5" } } });
            Assert.Equal(new[] { "a", "b" }, symptoms.GetSymptomCodesByMaterialId("M2").SymptomCodes);
            Assert.Equal(new[] { "say \"hi\"", @"C:\bin" }, symptoms.GetSymptomCodesByMaterialId("M4").SymptomCodes);
            Assert.Empty(symptoms.GetSymptomCodesByMaterialId("M5").SymptomCodes);
            // A material id found in no list gives null, not an entry with an empty list.
            Assert.Null(symptoms.GetSymptomCodesByMaterialId("M3"));

            var extensions = new LocalFileExtensionsDal(_db.SQLiteConnection);
            extensions.InsertFileExtensions(new List<FileExtension> { new FileExtension { Extension = "EXE", IsDangerous = true } });
            // The stored EXE matches `.Exe` without regard to case in a pipe-separated list of
            // files, and one risky file is enough to return true.
            Assert.True(extensions.CheckForRiskyFileExtensions("data.raw|setup.Exe"));
            Assert.False(extensions.CheckForRiskyFileExtensions("data.raw"));
        }

        [Fact]
        public void MethodRunTimesKeepAtMostNineMeasurements()
        {
            // Eleven measurements of one method, 1 to 11 minutes. Only nine stay stored: the two
            // oldest, 1 and 2, are dropped, so the smallest kept is 3.
            var logic = _container.Resolve<IMethodRunTimeLogic>();
            for (var i = 1; i <= 11; i++)
            {
                logic.AddMeasurements(new List<AddMethodRuntimeMeasurement> { new AddMethodRuntimeMeasurement { MethodName = "m.meth", MethodHash = "h", MeasuredRunTime = i } });
            }
            var kept = _db.MethodRuntimeDal.GetByMethodKey(LocalMethodRunTime.FormatMethodKey("m.meth", "h"));
            Assert.Equal(9, kept.Count);
            Assert.Equal(3, kept.Min(m => m.MeasuredRunTime));

            // The history the estimator loads reads soft-deleted measurements too, as its query is documented.
            var history = logic.GetByDeviceId("dev-1").Result.Single();
            Assert.Equal(11, history.runTimeMeasurements.Count);
            // Over all eleven values 1 to 11, the sixth of the sorted list is the median, 6.
            Assert.Equal(6, history.MedianRuntime);
        }
    }
}
