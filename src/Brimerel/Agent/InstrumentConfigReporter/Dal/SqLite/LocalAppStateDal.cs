/*
 * Key/value application state kept in the AppState2 table over a connection supplied by the
 * caller.
 */
using System.Data.SQLite;
using System.Linq;
using Dapper;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.SqliteModel;

namespace Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite
{
    public class LocalAppStateDal : ILocalAppStateDal
    {
        private readonly SQLiteConnection _sqliteConn;

        public LocalAppStateDal(SQLiteConnection sqliteConn)
        {
            this._sqliteConn = sqliteConn;
        }

        /// <summary>
        /// Deleting before inserting keeps one row per key written here: an existing value is
        /// replaced and a new key is added.
        /// </summary>
        public int Upsert(AppStateItem item)
        {
            var sql = @"
            DELETE FROM AppState2 WHERE Key=@Key;
            INSERT INTO AppState2 (Key,Value) VALUES (@Key,@Value)";

            return _sqliteConn.Execute(sql, item);
        }

        public AppStateItem GetByKey(string key)
        {
            var sql = @"SELECT Key, Value FROM AppState2 WHERE Key= @Key";
            var data = _sqliteConn.Query<AppStateItem>(sql, new { Key = key }).FirstOrDefault();
            // A missing key gives an item with that key and a null Value rather than null, so
            // callers can read Value directly.
            if (data == null)
            {
                return new AppStateItem() { Key = key, Value = null };
            }
            return data;
        }

        // used so if app cannot connect and never got connected to adapt
        public int DeleteExceptAppStateIsInstalled()
        {
            // Keeps only the SentIsInstalledEvent row and removes all other state.
            var sql = "DELETE FROM AppState2 WHERE Key <> @Key";
            return _sqliteConn.Execute(sql, new { Key = "SentIsInstalledEvent" });
        }

        public int DeleteRowEntry(string key)
        {
            var sql = "DELETE FROM AppState2 WHERE Key=@Key";
            return _sqliteConn.Execute(sql, new { Key = key });
        }
    }
}
