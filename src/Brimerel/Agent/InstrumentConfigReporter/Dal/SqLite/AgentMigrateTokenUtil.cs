/*
 * Moves a legacy, locally stored instrument token to a master token issued by a gateway service,
 * once per local database. MigrateIconTokenToAdaptIsNeeded reports whether the legacy
 * InstrumentRegistration table still exists. MigrateIconTokenToAdapt reads its first row, decrypts
 * the stored token and sends it to the gateway client resolved from the Autofac container. It then
 * copies the legacy rows into InstrumentRegistration2 with the new token encrypted. The legacy
 * table is renamed to an archive name on success, when it is empty, or through
 * MigrateIconTokenToAdaptFailedSoUnregister, and that rename is what makes the check return false
 * afterwards.
 */
using System.Data.SQLite;
using System.Linq;
using Agent.InstrumentConfigReporter;
using Autofac;
using Dapper;
using Brimerel.Adapt.BaseModel.DataImport.Types;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.InstrumentConfigReporter.Util;
using Brimerel.Agent.Service.Model.EventArgs;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.Metadata;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite
{
    public class AgentMigrateTokenUtil : IAgentMigrateTokenUtil
    {
        [SqlLiteLegacyMigrationObject]
        public class LegacyLocalInstrumentRegistration
        {
            public int DeviceId { get; set; }

            public string InstrumentToken { get; set; }

            public string InstrumentTokenUnencrypted { get; set; }

            public string RegisteredByUserName { get; set; }

            public string RegisteredByPrincipalId { get; set; }

            public string InstrumentName { get; set; }
        }

        private readonly ILocalAgentDb _localAgentDb;
        private readonly IProgressNotifier _progressNotifier;

        public AgentMigrateTokenUtil(ILocalAgentDb localAgentDb, IProgressNotifier progressNotifier)
        {
            this._localAgentDb = localAgentDb;
            this._progressNotifier = progressNotifier;
        }

        /// <summary>
        /// Verifies if the table exists as a check if the migration is needed
        /// </summary>
        /// <returns>true if it's needed</returns>
        public bool MigrateIconTokenToAdaptIsNeeded()
        {
            var sql = @"SELECT name FROM sqlite_master WHERE type='table' AND name='InstrumentRegistration'";

            // sqlite_master lists the database's tables, so any row here means the legacy table
            // has not yet been renamed.
            return _localAgentDb.SQLiteConnection.Query<string>(sql).FirstOrDefault() != null;
        }

        /// <summary>
        /// Migrates the legacy instrument token to ADAPT for existing users.
        /// </summary>
        /// <returns></returns>
        public bool MigrateIconTokenToAdapt()
        {
            try
            {
                // Initializes the database instance when its connection is not yet set, since
                // every later step uses that connection.
                if (_localAgentDb.SQLiteConnection == null) _localAgentDb.InitializeInstance();
                var legacyInstrumentRegistration = GetLegacyInstrumentRegistration();
                if (legacyInstrumentRegistration == null)
                {
                    _progressNotifier.RaiseNotify("Migration", "Migrate token - no token to migrate");

                    // An empty legacy table still counts as migrated: archiving it makes later
                    // checks skip the migration.
                    RenameTableToArchive();
                    return true;
                }

                _progressNotifier.RaiseNotify("Migration", "Migrate token - calling gateway service");

                // Waits three seconds when the configured environment is Dev or below in the
                // enum's order.
                if (AgentServiceConfiguration.TfcEnvironment <= TfcEnvironment.Dev)
                {
                    System.Threading.Thread.Sleep(3000);
                }

                var gw = global::Agent.InstrumentConfigReporter.InstrumentConfigurationModule.DIContainer.Resolve<IGwClientFactory>();
                var param = new MigrateInstrumentToken()
                {
                    DeviceId = legacyInstrumentRegistration.DeviceId.ToString(),
                    IconToken = legacyInstrumentRegistration.InstrumentTokenUnencrypted,
                    Username = legacyInstrumentRegistration.RegisteredByUserName,
                    UserPrincipalId = legacyInstrumentRegistration.RegisteredByPrincipalId
                };

                var gwRes = gw.MigrateIconTokenToAdapt(param);
                // Returns false without archiving, so the legacy table stays and the migration
                // check still reports it as needed.
                if (!gwRes.IsSuccess)
                {
                    _progressNotifier.RaiseNotify("Migration", "icon token failed to validate: " + gwRes.Error + ". Detail: " + gwRes.ErrorDetail, ProgressNotifyColor.Red);
                    return false;
                }

                _progressNotifier.RaiseNotify("Migration", "Migrate token - update local database table");

                // Empties InstrumentRegistration2, then copies every legacy row into it, keeping
                // the device and user columns and putting the same new encrypted token in each
                // row's MasterToken.
                var sql = @"
                    DELETE FROM InstrumentRegistration2;
                    INSERT INTO InstrumentRegistration2
                    SELECT DeviceId,@MasterToken as MasterToken,RegisteredByUserName,RegisteredByPrincipalId,InstrumentName FROM InstrumentRegistration";

                var encryptToken = StringCipher.Encrypt(gwRes.Result.MasterToken, "<token-cipher-key>");
                _localAgentDb.SQLiteConnection.Execute(sql, new { MasterToken = encryptToken });

                // Archived only after the copy succeeds; an exception before this point leaves the
                // legacy table in place.
                RenameTableToArchive();

                _progressNotifier.RaiseNotify("Migration", "Migrate token - done");

                return true;
            }
            catch (System.Exception ex)
            {
                // Any exception from the steps above is reported with its full text and becomes
                // false.
                _progressNotifier.RaiseNotify("Migration", "error in MigrateIconTokenToAdapt: " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// renames the table to archive so next time it will start there
        /// </summary>
        private void RenameTableToArchive()
        {
            // used to give it a date in the table name but dates with dash don't work
            int archiveSuffix = System.DateTime.Now.Millisecond;

            // DateTime.Now.Millisecond ranges from 0 to 999, so a clock reading with millisecond
            // part 457 renames the table to InstrumentRegistration_archive_457.
            _localAgentDb.SQLiteConnection.Execute($"ALTER TABLE InstrumentRegistration RENAME TO InstrumentRegistration_archive_{archiveSuffix}");
        }

        /// <summary>
        /// gets the record from the old table with the decrypted token
        /// </summary>
        /// <returns></returns>
        private LegacyLocalInstrumentRegistration GetLegacyInstrumentRegistration()
        {
            var sql = $"SELECT * FROM InstrumentRegistration";

            // Only the first row returned is used; an empty table yields null, which the caller
            // treats as nothing to migrate.
            var item = _localAgentDb.SQLiteConnection.Query<LegacyLocalInstrumentRegistration>(sql).FirstOrDefault();
            if (item != null)
            {
                item.InstrumentTokenUnencrypted = StringCipher.Decrypt(item.InstrumentToken, "<token-cipher-key>");
            }

            return item;
        }

        /// <summary>
        /// Archives the legacy table without contacting the gateway or filling
        /// InstrumentRegistration2, so the migration check returns false afterwards.
        /// </summary>
        public void MigrateIconTokenToAdaptFailedSoUnregister()
        {
            _progressNotifier.RaiseNotify("Migration", "Migration of legacy token failed, resetting instrument registration so instrument can be re-registered");
            RenameTableToArchive();
            _progressNotifier.RaiseNotify("Migration", "Successfully reset instrument registration, starting agent ...");
        }
    }
}
