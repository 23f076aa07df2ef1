/*
 * Stores each user's agent settings as one JSON row in the SQLite UserSettings table, keyed by
 * user name, with Dapper mapping parameters and columns by name. Every write stamps the current
 * schema version. Load never writes: an unknown user gets fresh defaults in memory only. Update
 * acts as an upsert, inserting a row when the UPDATE changed none.
 */
using Dapper;
using System;
using System.Data.SQLite;
using System.Linq;
using Brimerel.Agent.InstrumentConfigReporter.Dal.SqLiteModels;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.Util;
using BaseModel = Brimerel.Adapt.BaseModel;

namespace Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite
{
    public class LocalUserSettingsDal : ILocalUserSettingsDal
    {
        private readonly SQLiteConnection _sqliteConn;
        private const int CurrentUserSettingsSchemaVersion = 1;

        public LocalUserSettingsDal(SQLiteConnection sqliteConn)
        {
            _sqliteConn = sqliteConn;
        }

        /// <summary>
        /// Writes a row of serialized defaults. Unlike Update, it inserts directly without trying
        /// an UPDATE first.
        /// </summary>
        public void InsertDefaultSettingsForNewuser(string userName)
        {
            var localUserSettings = new LocalUserSettings
            {
                UserName = userName,
                SchemaVersion = CurrentUserSettingsSchemaVersion,
                Settings = BaseModel.JsonSerializeHelper.Serialize(ICAgentUserSettings.Default())
            };
            InsertUserSettings(localUserSettings);
        }

        public ICAgentUserSettings Load(string userName)
        {
            var localUserSettings = GetLocalUserSettings(userName);

            // A null userName makes the WHERE clause compare with NULL, which matches no row, so
            // that case also returns defaults.
            return localUserSettings != null
                ? BaseModel.JsonSerializeHelper.Deserialize<ICAgentUserSettings>(localUserSettings.Settings)
                : ICAgentUserSettings.Default();
        }

        public int Update(string userName, ICAgentUserSettings settings)
        {
            if (userName == null)
            {
                throw new ArgumentNullException(nameof(userName));
            }
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            var local = new LocalUserSettings
            {
                UserName = userName,
                SchemaVersion = CurrentUserSettingsSchemaVersion,
                Settings = BaseModel.JsonSerializeHelper.Serialize(settings)
            };

            // For example, for a user with no row yet the UPDATE affects 0 rows, so the INSERT
            // runs and its count of 1 is returned.
            int executeUpdate = _sqliteConn.Execute("UPDATE UserSettings SET SchemaVersion=@SchemaVersion, Settings=@Settings WHERE UserName=@UserName", local);

            if (executeUpdate <= 0)
            {
                return InsertUserSettings(local);
            }

            return executeUpdate;
        }

        public int DeleteSettingsforUser(string userName)
        {
            // Returns the number of rows removed, which is 0 for an unknown user.
            return _sqliteConn.Execute("DELETE FROM UserSettings WHERE UserName=@UserName", new { UserName = userName });
        }

        public int DeleteSettingsforAllUsers()
        {
            return _sqliteConn.Execute("DELETE FROM UserSettings");
        }

        private int InsertUserSettings(LocalUserSettings local)
        {
            return _sqliteConn.Execute("INSERT INTO UserSettings (UserName,SchemaVersion,Settings) VALUES (@UserName,@SchemaVersion,@Settings)", local);
        }

        private LocalUserSettings GetLocalUserSettings(string userName)
        {
            // FirstOrDefault gives null when no row matches, and Load turns that null into
            // defaults.
            return _sqliteConn.Query<LocalUserSettings>("SELECT * FROM UserSettings WHERE UserName=@UserName", new { UserName = userName }).FirstOrDefault();
        }
    }
}
