/*
 * Keeps the agent's instrument settings as one JSON row in the InstSettings table, picked by the
 * "app" category. Load creates that row from DefaultInstSettings when it is missing. It then folds
 * in any leftover AlmanacEnabled value from AppState2, deletes that value, and rewrites the row so
 * that settings which depend on almanac state agree with it. Get only reads and deserializes the
 * row, while Save and the private upsert overwrite it with the current schema version. Both writes
 * are UPDATE statements, so they change nothing until the row exists, and Load inserts it when
 * absent.
 */
using System;
using Dapper;
using Brimerel.Agent.InstrumentConfigReporter.Dal.SqLiteModels;
using System.Data.SQLite;
using System.Linq;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Adapt.BaseModel;
using Brimerel.Agent.InstrumentConfigReporter.Util;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.Service.Model.Util;

namespace Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite
{
    public class LocalInstSettingsDal : ILocalInstSettingsDal
    {
        /// <summary>
        /// Stamped on every insert and update made here; reads never compare it.
        /// </summary>
        private const int CurrentInstSettingsSchemaVersion = 11;
        private readonly SQLiteConnection _sqliteConn;
        /// <summary>
        /// Category value that selects the one settings row all statements here target.
        /// </summary>
        private const string AppCategory = "app";
        private static IAlmanacStateManager _almanacStateManager;

        #region ctors
        public LocalInstSettingsDal(SQLiteConnection sqliteConn)
        {
            _sqliteConn = sqliteConn;
        }
        #endregion

        public ICAgentInstSettings Load()
        {
            var localInstSettings = GetLocalInstSettings();

            string isAlmanacEnabledValue = null;

            // No row yet, as on a first run: insert the defaults and read the row again so the
            // code below has something to deserialize.
            if (localInstSettings == null)
            {
                InsertDefaultInstSettings();
                localInstSettings = GetLocalInstSettings();
            }

            // upgrade from 4.x (in which AlmanacState had its own table)
            var isAlmanacEnabled = _sqliteConn.Query<AppStateItem>("SELECT Key, Value FROM AppState2 WHERE Key= @Key", new { Key = "AlmanacEnabled" }, buffered: true).FirstOrDefault()?.Value;
            // The migrated value is kept only in memory; after the delete, later loads fall back
            // to the value inside the JSON.
            if (isAlmanacEnabled != null)
            {
                isAlmanacEnabledValue = isAlmanacEnabled;
                _sqliteConn.Execute("DELETE FROM AppState2 WHERE Key=@Key", new { Key = "AlmanacEnabled" });
            }

            var settings = JsonSerializeHelper.Deserialize<ICAgentInstSettings>(localInstSettings.Settings);

            // Convert.ToBoolean accepts "True" or "false" in any letter case and throws
            // FormatException on other text such as "1". Example: a leftover "False" overrides a
            // stored JSON value of true.
            settings.IsAlmanacEnabled = string.IsNullOrEmpty(isAlmanacEnabledValue) ? settings.IsAlmanacEnabled : Convert.ToBoolean(isAlmanacEnabledValue);

            // ensure that if almanac state has changed, that other settings that rely on it are correct
            // effectively overriding what is already stored in the database. The database will be updated
            // with correct values on save.
            UpsertInstSettings(settings);

            return settings;
        }

        public ICAgentInstSettings Get()
        {
            var localInstSettings = GetLocalInstSettings();

            // Unlike Load, this does not create a missing row, so a null Settings string can reach
            // the deserializer.
            return JsonSerializeHelper.Deserialize<ICAgentInstSettings>(localInstSettings?.Settings);
        }

        public int Save(ICAgentInstSettings instSettings)
        {
            var localInstSettings = new LocalInstSettings
            {
                SchemaVersion = CurrentInstSettingsSchemaVersion,
                Settings = JsonSerializeHelper.Serialize(instSettings),
                Category = AppCategory
            };

            // Returns the number of rows updated: 1 once Load has created the app row, 0 before
            // that. The almanac-dependent overrides in UpsertInstSettings are not applied here.
            return _sqliteConn.Execute("UPDATE InstSettings SET SchemaVersion=@SchemaVersion, Settings=@Settings WHERE Category=@Category", localInstSettings);
        }

        private void InsertDefaultInstSettings()
        {
            _sqliteConn.Execute("INSERT INTO InstSettings (SchemaVersion, Category,Settings) VALUES (@SchemaVersion, @Category, @Settings)",
                new { SchemaVersion = CurrentInstSettingsSchemaVersion, Category = AppCategory, Settings = JsonSerializeHelper.Serialize(DefaultInstSettings()) });
        }

        private void UpsertInstSettings(ICAgentInstSettings instSettings)
        {
            // With almanac disabled, this forces AnonymousSampleMode on and RealTimeChroIsEnabled
            // off on the passed object itself, so Load returns the same values it stores.
            if (!instSettings.IsAlmanacEnabled)
            {
                instSettings.AnonymousSampleMode = true;
                instSettings.RealTimeChroIsEnabled = false;
            }

            var localInstSettings = new LocalInstSettings
            {
                SchemaVersion = CurrentInstSettingsSchemaVersion,
                Settings = JsonSerializeHelper.Serialize(instSettings),
                Category = AppCategory
            };

            _sqliteConn.Execute("UPDATE InstSettings SET SchemaVersion=@SchemaVersion, Settings=@Settings WHERE Category=@Category", localInstSettings);
        }

        private LocalInstSettings GetLocalInstSettings()
        {
            // SELECT * maps columns by name onto LocalInstSettings; if several rows share the
            // category, only the first is used.
            return _sqliteConn.Query<LocalInstSettings>("SELECT * FROM InstSettings WHERE Category=@Category", new { Category = AppCategory }, buffered: true).FirstOrDefault();
        }

        public ICAgentInstSettings DefaultInstSettings()
        {
            // RealTimeChroIsEnabled defaults to the negation of the installed flag on
            // ICAgentSettingsInstance; the other defaults are fixed.
            var settings = new ICAgentInstSettings
            {
                RealTimeChroIsEnabled = (ICAgentSettingsInstance.IsChromeleonInstalled) ? false : true,
                AutoUpgradeIsEnabled = false,
                RestrictRequestSupportToAdmin = false,
                AnonymousSampleMode = true,
                IsAlmanacEnabled = true
            };
            return settings;
        }
    }
}
