/*
 * Keeps a snapshot of installed software in the InstalledSoftware table, which ReplaceAll rewrites
 * wholesale and Get reads back in full.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using Dapper;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.SqliteModel;

namespace Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite
{
    public class LocalInstalledSoftwareDal : ILocalInstalledSoftwareDal
    {
        private readonly SQLiteConnection _sqliteConn;

        public LocalInstalledSoftwareDal(SQLiteConnection sqliteConn)
        {
            this._sqliteConn = sqliteConn;
        }

        public int DeleteAll()
        {
            return _sqliteConn.Execute($" DELETE FROM InstalledSoftware");
        }

        public int ReplaceAll(List<Brimerel.Agent.Service.Model.SqliteModel.LocalInstalledSoftware> localInstalledSoftware)
        {

            // Every existing row is removed first, so an empty list leaves the table empty and
            // returns 0.
            this.DeleteAll();
            // Dapper executes the insert once per list element and returns the total number of
            // rows inserted.
            return _sqliteConn.Execute(@"INSERT INTO InstalledSoftware
            ( SoftwareName, Company, Version, InstalledDate) VALUES
            (@SoftwareName,@Company,@Version,@InstalledDate)", localInstalledSoftware);
        }
        
        public List<Brimerel.Agent.Service.Model.SqliteModel.LocalInstalledSoftware> Get()
        {
            return _sqliteConn.Query<Brimerel.Agent.Service.Model.SqliteModel.LocalInstalledSoftware>(@"SELECT * FROM InstalledSoftware").ToList();
        }

    }
}
