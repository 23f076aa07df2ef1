/*
 * Works out which SQLite settings file the agent uses and hands callers an open connection to it,
 * after bringing the schema up to date. GetDbFileName maps the current Sysadex environment to a
 * file name. CreateSQLiteConnection creates the folder and the file when they are missing, opens
 * the connection and runs SeedDataBase on every call. SeedDataBase drops superseded table
 * versions, creates the current numbered tables and moves rows out of two older tables. The
 * environment and the platform toggle are read from AgentServiceConfiguration and FeatureToggle,
 * which LoadConfigurationSettings fills from app settings.
 */
using System;
using System.Data.SQLite;
using System.IO;
using Dapper;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.Agent.Service.Model.General;

namespace Brimerel.Agent.InstrumentConfigReporter.Dal.Connection
{
    /// <inheritdoc />
    public class SQLiteConnFactory : ISQLiteConnFactory
    {
        /// <summary>
        /// Get the SQLite database file name depending on the environment.
        /// </summary>
        /// <returns>The SQLite database file name.</returns>
        public static string GetDbFileName()
        {
            // Only LOCAL, DEV, DEV3, DEV4, TEST, TEST3, TEST4, STAGE and PROD are mapped; any
            // other environment name returns this initial value unchanged.
            var dbFileName = string.Empty;

            // The enum is compared through ToString, which gives the member name, so the match is
            // on the exact, case-sensitive member name.
            if (AgentServiceConfiguration.SysadexEnvironment.ToString() == "LOCAL")
            {
                dbFileName = Path.Combine(ICAgentPaths.SettingsPath(), "agent_settings_local.db");
            }

            // DEV, DEV3 and DEV4 share one file, so these environments see the same local data;
            // for example, DEV3 resolves to agent_settings_dev.db under the settings path.
            if (AgentServiceConfiguration.SysadexEnvironment.ToString() == "DEV" || AgentServiceConfiguration.SysadexEnvironment.ToString() == "DEV3" || AgentServiceConfiguration.SysadexEnvironment.ToString() == "DEV4")
            {
                dbFileName = Path.Combine(ICAgentPaths.SettingsPath(), "agent_settings_dev.db");
            }

            // TEST, TEST3 and TEST4 likewise share agent_settings_test.db.
            if (AgentServiceConfiguration.SysadexEnvironment.ToString() == "TEST" || AgentServiceConfiguration.SysadexEnvironment.ToString() == "TEST3" ||  AgentServiceConfiguration.SysadexEnvironment.ToString() == "TEST4")
            {
                dbFileName = Path.Combine(ICAgentPaths.SettingsPath(), "agent_settings_test.db");
            }

            if (AgentServiceConfiguration.SysadexEnvironment.ToString() == "STAGE")
            {
                dbFileName = Path.Combine(ICAgentPaths.SettingsPath(), "agent_settings_stage.db");
            }

            if (AgentServiceConfiguration.SysadexEnvironment.ToString() == "PROD")
            {
                dbFileName = Path.Combine(ICAgentPaths.SettingsPath(), "agent_settings_prod.db");
            }

            // The checks are separate ifs rather than else-ifs, but each compares against a
            // different name, so at most one assignment happens.
            return dbFileName;
        }

        /// <summary>
        /// Create a new SQLiteConnection and a schema if one does not already exits.
        /// </summary>
        /// <returns>The SQLite connection</returns>
        public SQLiteConnection CreateSQLiteConnection()
        {
            // The name is recomputed from the static configuration on each call here, so the file
            // checked, created and opened is the one for the environment current at that moment.
            if (!File.Exists(GetDbFileName()))
            {
                // The settings folder is created first because SQLiteConnection.CreateFile cannot
                // create a file in a folder that does not exist.
                if (!Directory.Exists(ICAgentPaths.SettingsPath()))
                {
                    Directory.CreateDirectory(ICAgentPaths.SettingsPath());
                }

                // CreateFile writes an empty file, which SQLite opens as an empty database;
                // SeedDataBase then builds every table in it.
                SQLiteConnection.CreateFile(GetDbFileName());
            }

            var cnn = new SQLiteConnection($"Data Source={GetDbFileName()}");
            // The connection is opened before seeding because every schema statement runs on it.
            cnn.Open();

            // Schema setup runs on every connection, not only when the file is new, so each
            // statement in SeedDataBase must be safe to run repeatedly. A failing statement
            // closes the connection before the exception goes on.
            try
            {
                SeedDataBase(cnn);
            }
            catch
            {
                cnn.Dispose();
                throw;
            }

            // The caller receives an open connection and is responsible for disposing it.
            return cnn;
        }

        /// <summary>
        /// Archives the local database schema file
        /// keeping it around for its history and reconstruction if necessary
        /// </summary>
        public void ArchiveLocalDb()
        {
            // The archive keeps the full database file name and appends the local time as year,
            // month and day, then hour, minute and second, followed by .archive, so archives from
            // different seconds get different names.
            var archiveFileName = $"{GetDbFileName()}_{DateTime.Now:yyyyMMdd_HHmmss}.archive";
            // File.Move throws if the database file does not exist or if an archive of the same
            // name was already made within the same second.
            File.Move(GetDbFileName(), archiveFileName);
        }

        /// <summary>
        /// Runs in a fixed order on every connection: each superseded version of a table is
        /// dropped, the current version is created with IF NOT EXISTS, and old rows are copied
        /// forward only while the old table still exists, so a second run changes nothing.
        /// </summary>
        private static void SeedDataBase(SQLiteConnection cnn)
        {
            // The old BufferedMessage table is dropped without copying its rows; buffered data
            // lives only in BufferedMessage2.
            cnn.Execute("DROP TABLE IF EXISTS BufferedMessage");

            #region BufferedMessage
            cnn.Execute(@"CREATE TABLE IF NOT EXISTS BufferedMessage2
              (
                 LocalId                    TEXT,
                 MessageType                TEXT,
                 SerializedObj              TEXT,
                 ObjSchemaVersion           INTEGER,
                 IsSynchronizedToCloud      BOOLEAN,
                 SyncError                  TEXT
              )");
            #endregion

            #region MethodRunTime & MethodRuntimeMeasurement
            cnn.Execute(@"CREATE TABLE IF NOT EXISTS MethodRunTime2
              (
                 Id                        INTEGER PRIMARY KEY,                 
                 MethodKey                 TEXT,
                 MongoId                   TEXT
              )");

            // SQLite matches table names without regard to case, so MethodRuntime2 in the foreign
            // key names the MethodRunTime2 table created just above.
            cnn.Execute(@"CREATE TABLE IF NOT EXISTS MethodRuntimeMeasurement2
              (
                 Id                               INTEGER PRIMARY KEY,
                 MeasuredRunTime                  NUMERIC,                 
                 MeasurementDate                  TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
                 MethodRunTimeId                  INTEGER,
                 IsDeleted                        BOOLEAN DEFAULT 0,
                 FOREIGN KEY(MethodRunTimeId) REFERENCES MethodRuntime2(Id)
              )");
            #endregion

            #region InstrumentRegistration
            // Handle feature toggle
            if (FeatureToggle.SysadexPlatform == SysadexInstrumentPlatform.DeviceConnect)
            {
                // The DeviceConnect platform stores certificate and key columns, so it uses the
                // separate InstrumentRegistration3 table. Switching the toggle creates the other
                // table on the next connection and leaves any existing one in place.
                cnn.Execute(@"CREATE TABLE IF NOT EXISTS InstrumentRegistration3
              (
                 DeviceId                  TEXT PRIMARY KEY,
                 MasterToken               TEXT,
                 Cert                      TEXT,
                 PubKey                    TEXT,
                 PrivKey                   TEXT,
                 RegisteredByUserName      TEXT,
                 RegisteredByPrincipalId   TEXT,
                 InstrumentName            TEXT
              );");
            }
            else
            {
                // The OperatorControls platform keeps the version 2 layout, and the zArchive copy
                // below is created alongside it.
                cnn.Execute(@"CREATE TABLE IF NOT EXISTS InstrumentRegistration2
              (
                 DeviceId                  TEXT PRIMARY KEY,
                 MasterToken               TEXT,
                 RegisteredByUserName      TEXT,
                 RegisteredByPrincipalId   TEXT,
                 InstrumentName            TEXT                 
              )");

                // Create archive table for V1 registration model...XP needs v1 model for old apps
                cnn.Execute(@"CREATE TABLE IF NOT EXISTS zArchive_InstrumentRegistration2
              (
                 DeviceId                  TEXT,
                 MasterToken               TEXT,
                 RegisteredByUserName      TEXT,
                 RegisteredByPrincipalId   TEXT,
                 InstrumentName            TEXT                 
              )");
            }

            #endregion

            #region SerialNumberManual
            // The old serial number table is dropped without migration; manual serial numbers are
            // kept only in SerialNumberManual.
            cnn.Execute(@"DROP TABLE IF EXISTS InstrumentConfigurationSerialNumber");
            cnn.Execute(@"CREATE TABLE IF NOT EXISTS SerialNumberManual
                (
                  SerialNumber               TEXT
                )");
            #endregion

            #region AppState
            // As with the serial number table, AppState rows are discarded rather than copied into
            // AppState2.
            cnn.Execute(@"DROP TABLE IF EXISTS AppState");
            cnn.Execute(@"CREATE TABLE IF NOT EXISTS AppState2
              (
                 Key                  TEXT PRIMARY KEY,                 
                 Value                TEXT
              )");
            #endregion

            #region UploadRequest
            // UploadRequest2 is dropped; the current table is UploadRequest5 and inherits no rows.
            cnn.Execute(@"DROP TABLE IF EXISTS UploadRequest2");
            cnn.Execute(@"CREATE TABLE IF NOT EXISTS UploadRequest5
                (
                 Id                     INTEGER PRIMARY KEY,
                 SourceFullFilePath     TEXT,
                 CloudBaseFolderName    TEXT,
                 CloudBaseFolderAssetId TEXT,
                 CloudSubFolder         TEXT,
                 RequestedByUsername    TEXT,
                 RequestedByPrincipalId TEXT,
                 IsCompleted            BOOLEAN DEFAULT 0,
                 IsUploadSuccess        BOOLEAN DEFAULT 0,
                 UploadError            TEXT,
                 Metadata               TEXT,
                 UploadTarget           TEXT,
                 UploadData             TEXT)");
            #endregion

            #region UserSettings
            // UserSettings and InstSettings have no primary key, so nothing here stops duplicate
            // rows for the same user or category.
            cnn.Execute(@"CREATE TABLE IF NOT EXISTS UserSettings
                (
                 UserName               TEXT,                 
                 SchemaVersion          INTEGER,
                 Settings               TEXT)");
            #endregion

            #region InstSettings
            cnn.Execute(@"CREATE TABLE IF NOT EXISTS InstSettings
                (
                 SchemaVersion          INTEGER,
                 Category               TEXT,                 
                 Settings               TEXT)");
            #endregion

            #region LinkedUser
            cnn.Execute(@"CREATE TABLE IF NOT EXISTS LinkedUser2
                (
                 Id                     INTEGER PRIMARY KEY,
                 UserName               TEXT,
                 PrincipalId            TEXT,                 
                 Role                   INTEGER,
                 ContactNumber          TEXT,  
                 IsActive               BOOLEAN DEFAULT 0,
                 IsServiceContactNumber BOOLEAN DEFAULT 0 )");
            
            // LinkedUser2 is created before this check so the copy below always has a target
            // table.
            if (cnn.ExecuteScalar<int>(@"SELECT Count(*) FROM sqlite_master WHERE name='LinkedUser' and type='table'") > 0)
            {
                // Only the five shared columns are copied, so migrated rows get a NULL
                // ContactNumber and IsServiceContactNumber 0. Id is the primary key in
                // LinkedUser2, so a copied Id that is already present there makes the insert fail;
                // the exception then closes the connection and LinkedUser stays in place.
                cnn.Execute(@"INSERT INTO LinkedUser2
                    (
                        Id,                    
                        UserName,             
                        PrincipalId,           
                        Role, 
                        IsActive
                    )
                    SELECT
                        Id,                    
                        UserName,             
                        PrincipalId,           
                        Role, 
                        IsActive
                    FROM LinkedUser");

                // The old table is dropped only after the copy succeeds, so later runs find no
                // LinkedUser table and skip the migration.
                cnn.Execute(@"DROP TABLE IF EXISTS LinkedUser");
            }
            #endregion

            #region LastCommandReceived
            // Both statements run in one call. The insert adds the single starting row with
            // CommandId 0 only when the table is empty, so repeated runs keep exactly one row.
            cnn.Execute(@"CREATE TABLE IF NOT EXISTS LastCommandReceived (CommandId INTEGER);
                INSERT INTO LastCommandReceived (CommandId) SELECT 0 WHERE NOT EXISTS(SELECT 1 FROM LastCommandReceived)");
            #endregion

            #region InstalledSoftware
            // SoftwareName is the primary key, so each software name can have at most one row.
            cnn.Execute(@"CREATE TABLE IF NOT EXISTS InstalledSoftware 
                (
                 SoftwareName           TEXT  PRIMARY KEY,
                 Company                TEXT,
                 Version                TEXT,
                 InstalledDate          TEXT)");
            #endregion

            #region InstrumentConfiguration
            // Version 4 is dropped outright; only version 5 is migrated into version 6 further
            // down.
            cnn.Execute(@"DROP TABLE IF EXISTS InstrumentConfiguration4");
            cnn.Execute(@"CREATE TABLE IF NOT EXISTS InstrumentConfiguration6
                (
                 InstKey                TEXT,
                 SchemaVersion          INTEGER,  
                 Id                     TEXT,
                 InstrumentType         TEXT,
                 InstrumentTypeDisplay  TEXT,
                 InstrumentNameDisplay  TEXT,
                 FirmwareVersion        TEXT,
                 DriverVersion          TEXT,
                 SerialNumber           TEXT,
                 ModelId                TEXT,
                 ModelName              TEXT,
                 Type                   TEXT,
                 Description            TEXT,
                 SIIModule              TEXT,
                 ConfiguredInstrument   TEXT, 
                 ProductFamily          TEXT, 
                 MaterialId             TEXT,
                 WarrantyExpirationDate DATETIME DEFAULT current_timestamp,
                 ServiceProvider        TEXT, 
                 SerialNumberFound      BOOLEAN DEFAULT 0,
                 IsEditable             BOOLEAN DEFAULT 0)");
            #endregion

            #region InstrumentConfigurationHistory
            // The unversioned history table is dropped without migration.
            cnn.Execute(@"DROP TABLE IF EXISTS InstrumentConfigurationHistory");
            // The composite key allows one row per pair of serial number and display name; a
            // second insert with the same pair violates the key.
            cnn.Execute(@"CREATE TABLE IF NOT EXISTS InstrumentConfigurationHistory1
                (
                 SerialNumber           TEXT NOT NULL,
                 InstrumentNameDisplay  TEXT NOT NULL,
                 ProductFamily          TEXT, 
                 MaterialId             TEXT,
                 WarrantyExpirationDate DATETIME DEFAULT current_timestamp,
                 ServiceProvider        TEXT, 
                 SerialNumberFound      BOOLEAN DEFAULT 0,
                 IsEditable             BOOLEAN DEFAULT 0,
                 PRIMARY KEY (SerialNumber, InstrumentNameDisplay))");
            #endregion

            #region InstrumentConfigurationMigration
            // The migration runs only while InstrumentConfiguration5 exists; it is dropped once
            // its rows are copied, so the migration happens once.
            if (cnn.ExecuteScalar<int>(@"SELECT Count(*) FROM sqlite_master WHERE name='InstrumentConfiguration5' and type='table'") > 0)
            {
                // The 14 shared columns are copied. The new columns get their defaults:
                // WarrantyExpirationDate becomes the current timestamp, SerialNumberFound and
                // IsEditable become 0, and the other new columns stay NULL.
                // InstrumentConfiguration6 has no key, so the copy cannot fail on duplicates.
                cnn.Execute(@"
                    INSERT INTO InstrumentConfiguration6
                    (
                        InstKey,
                        SchemaVersion,
                        Id,
                        InstrumentType,
                        InstrumentTypeDisplay,
                        InstrumentNameDisplay,
                        FirmwareVersion,
                        DriverVersion,
                        SerialNumber,
                        ModelId,
                        ModelName,
                        Type,
                        Description,
                        SIIModule
                    )
                    SELECT
                        InstKey,
                        SchemaVersion,
                        Id,
                        InstrumentType,
                        InstrumentTypeDisplay,
                        InstrumentNameDisplay,
                        FirmwareVersion,
                        DriverVersion,
                        SerialNumber,
                        ModelId,
                        ModelName,
                        Type,
                        Description,
                        SIIModule
                    FROM InstrumentConfiguration5
                    ");

                cnn.Execute(@"DROP TABLE IF EXISTS InstrumentConfiguration5");
            }
            #endregion 
            
            #region ServiceBundleHistory          
            // Both earlier versions of the history table are dropped without migration before
            // version 3 is created.
            cnn.Execute(@"DROP TABLE IF EXISTS ServiceBundleHistory1");
            cnn.Execute(@"DROP TABLE IF EXISTS ServiceBundleHistory2");
            cnn.Execute(@"CREATE TABLE IF NOT EXISTS ServiceBundleHistory3
                (
                 Id                     INTEGER PRIMARY KEY,
                 RequestId              TEXT,
                 ServiceBundleName      TEXT,
                 ServiceBundleFullPath  TEXT,
                 ServiceBundleStatus    TEXT,
                 Type                   TEXT,
                 RequestedByUsername    TEXT,
                 RequestedByPrincipalId TEXT,
                 RequestTargetDay       TEXT,
                 GenerationTimeMinutes  TEXT,
                 MSSerialNumber         TEXT,
                 FileUploadProgressData TEXT,
                 HistoryDate            DATETIME DEFAULT current_timestamp,
                 Error                  TEXT,
                 Warnings               TEXT,
                 IsUploaded             BOOLEAN DEFAULT 0)");
            #endregion

            #region SymptomCode
            // Each symptom list id and each material id can appear only once, so SymptomCodeMap
            // maps a material to a single list.
            cnn.Execute(@"CREATE TABLE IF NOT EXISTS SymptomCodeDefinition
                (
                 SymptomListId          TEXT PRIMARY KEY,
                 SymptomCodes            TEXT)");

            cnn.Execute(@"CREATE TABLE IF NOT EXISTS SymptomCodeMap
                (
                 MaterialId             TEXT PRIMARY KEY,
                 SymptomListId          TEXT)");
            #endregion

            #region FileExtensions
            // IsDangerous defaults to 0, so a row inserted without the flag counts as not
            // dangerous.
            cnn.Execute(@"CREATE TABLE IF NOT EXISTS FileExtensions
                (
                 Id                     INTEGER PRIMARY KEY,
                 Extension              TEXT,
                 Format                 TEXT,
                 OS                     TEXT,
                 IsDangerous            BOOLEAN  DEFAULT 0)");
            #endregion
        }
    }
}
