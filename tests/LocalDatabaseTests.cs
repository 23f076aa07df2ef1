/*
 * Checks the local SQLite settings database from outside. A TestEnvironment sets the environment
 * and feature values, `Program.BuildContainer` wires the database, and `OpenDatabase` resolves
 * `ILocalAgentDb` and calls `InitializeInstance` before any query. The first test shows which file
 * name and which registration table each environment and feature lead to. The second writes a file
 * with old-named tables before any opening, so the opening must migrate them. It then archives
 * that file and opens a new empty one through the connection factory.
 */
using System.IO;
using System.Linq;
using Autofac;
using Brimerel.Agent.InstrumentConfigReporter.Dal.Connection;
using Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.SqliteModel;
using Dapper;
using System.Data.SQLite;
using Xunit;

namespace Agent.InstrumentConfigReporter.Tests
{
    /// <summary>Settings from app.config choose the database file and tables; the database opens, seeds and migrates.</summary>
    public class LocalDatabaseTests
    {
        /// <summary>
        /// Resolving the database is not enough on its own. `InitializeInstance` has to run before
        /// tables are queried, so both tests open through this helper.
        /// </summary>
        private static ILocalAgentDb OpenDatabase(IContainer container)
        {
            var db = container.Resolve<ILocalAgentDb>();
            db.InitializeInstance();
            return db;
        }

        private static bool TableExists(SQLiteConnection cnn, string name)
        {
            // `sqlite_master` lists the schema objects, and a count above zero means a table with
            // that exact name exists. The name goes in as a Dapper parameter, not spliced into the
            // SQL.
            return cnn.ExecuteScalar<int>("SELECT Count(*) FROM sqlite_master WHERE type='table' AND name=@name", new { name }) > 0;
        }

        [Fact]
        public void EnvironmentPicksTheFileAndDeviceConnectTheRegistrationTable()
        {
            // Each using block builds its container inside its own environment, so the second
            // block reads the settings of its own TestEnvironment and not those of the first.
            using (var env = new TestEnvironment("PROD", "DEVICECONNECT"))
            using (var container = Program.BuildContainer())
            {
                var db = OpenDatabase(container);
                // With PROD the file name takes the prod suffix. Under DEVICECONNECT the third
                // registration table is created and the second is not.
                Assert.True(File.Exists(Path.Combine(env.Folder, "Settings", "agent_settings_prod.db")));
                Assert.True(TableExists(db.SQLiteConnection, "InstrumentRegistration3"));
                Assert.False(TableExists(db.SQLiteConnection, "InstrumentRegistration2"));

                var registrationDal = new LocalInstrumentRegistrationDal(db.SQLiteConnection);
                // `PrivKeyUnencrypted` is set here but left out in the second block, so insert
                // must work both with and without it.
                registrationDal.EncryptAndInsert(new LocalInstrumentRegistration { DeviceId = "dev-1", MasterTokenUnencrypted = "token-1", PrivKeyUnencrypted = "key" });
                var stored = db.SQLiteConnection.Query<LocalInstrumentRegistration>("SELECT * FROM InstrumentRegistration3").Single();
                // The stored `MasterToken` must differ from the plain text passed in, while `Get`
                // returns the plain text again. Together these show the DAL encrypts on insert and
                // decrypts on read.
                Assert.NotEqual("token-1", stored.MasterToken);
                Assert.Equal("token-1", registrationDal.Get().MasterTokenUnencrypted);
            }

            // DEV3 maps to the dev file, and OperatorControls to `InstrumentRegistration2` instead
            // of the third table.
            using (var env = new TestEnvironment("DEV3", "OperatorControls"))
            using (var container = Program.BuildContainer())
            {
                var db = OpenDatabase(container);
                Assert.True(File.Exists(Path.Combine(env.Folder, "Settings", "agent_settings_dev.db")));
                Assert.True(TableExists(db.SQLiteConnection, "InstrumentRegistration2"));
                new LocalInstrumentRegistrationDal(db.SQLiteConnection).EncryptAndInsert(new LocalInstrumentRegistration { DeviceId = "dev-2", MasterTokenUnencrypted = "token-2" });
                // The insert goes to the table chosen for this environment, so reading
                // `InstrumentRegistration2` directly finds the single row.
                Assert.Equal("dev-2", db.SQLiteConnection.Query<string>("SELECT DeviceId FROM InstrumentRegistration2").Single());
            }
        }

        [Fact]
        public void OpeningMigratesOldTablesAndArchivingStartsAnEmptyFile()
        {
            using (var env = new TestEnvironment())
            {
                // The Settings folder is created by hand because the old file is written before
                // any container exists to create it.
                Directory.CreateDirectory(Path.Combine(env.Folder, "Settings"));
                // The static `GetDbFileName` reads the environment set by TestEnvironment. Writing
                // the old file at exactly that path is what makes the later opening find and
                // migrate it.
                var file = SQLiteConnFactory.GetDbFileName();
                using (var old = new SQLiteConnection($"Data Source={file}"))
                {
                    old.Open();
                    // Each old table gets one row. The `LinkedUser` row has Role 1 and `IsActive`
                    // 1, which must come back as the active Administrators user.
                    old.Execute(@"CREATE TABLE InstrumentConfiguration5 (InstKey TEXT, SchemaVersion INTEGER, Id TEXT, InstrumentType TEXT,
                        InstrumentTypeDisplay TEXT, InstrumentNameDisplay TEXT, FirmwareVersion TEXT, DriverVersion TEXT, SerialNumber TEXT,
                        ModelId TEXT, ModelName TEXT, Type TEXT, Description TEXT, SIIModule TEXT);
                        INSERT INTO InstrumentConfiguration5 (InstKey, Id, InstrumentType, SerialNumber) VALUES ('MS:Exploris', 'Exploris', 'MS', 'SN1');
                        CREATE TABLE LinkedUser (Id INTEGER PRIMARY KEY, UserName TEXT, PrincipalId TEXT, Role INTEGER, IsActive BOOLEAN);
                        INSERT INTO LinkedUser (UserName, PrincipalId, Role, IsActive) VALUES ('alice', 'p-1', 1, 1);");
                }

                // Not in a using block, because the container has to be disposed before archiving;
                // the archive step works on the same file.
                var container = Program.BuildContainer();
                var db = OpenDatabase(container);
                // After opening, both old tables are gone and their rows are read through the
                // current DALs. `LastCommandReceived` starts with a `CommandId` of 0.
                Assert.False(TableExists(db.SQLiteConnection, "InstrumentConfiguration5"));
                Assert.False(TableExists(db.SQLiteConnection, "LinkedUser"));
                Assert.Equal("SN1", db.LocalInstrumentConfigurationDal.Get().Single().SerialNumber);
                var user = db.LinkedUserDal.GetActiveUser();
                Assert.Equal("alice", user.UserName);
                Assert.Equal(LocalInstUserRole.Administrators, user.Role);
                Assert.Equal(0, db.SQLiteConnection.ExecuteScalar<int>("SELECT CommandId FROM LastCommandReceived"));
                container.Dispose();

                var factory = new SQLiteConnFactory();
                // No environment name was set here, so the file is the stage one. Archiving leaves
                // exactly one renamed copy ending in `.archive`.
                factory.ArchiveLocalDb();
                Assert.Single(Directory.GetFiles(Path.Combine(env.Folder, "Settings"), "agent_settings_stage.db_*.archive"));
                // A fresh connection after archiving finds `InstrumentConfiguration6` present but
                // empty, so the new file has the current tables and none of the migrated rows.
                using (var fresh = factory.CreateSQLiteConnection())
                {
                    Assert.Equal(0, fresh.ExecuteScalar<int>("SELECT Count(*) FROM InstrumentConfiguration6"));
                }
            }
        }
    }
}
