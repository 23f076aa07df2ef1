/*
 * Keeps a manually entered serial number in the SerialNumberManual table, and Replace keeps that
 * table to a single row. Get reads the row back, Delete empties the table, and DropTable removes
 * the table itself.
 */
using System.Data.SQLite;
using Dapper;
using System.Linq;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.SqliteModel;

namespace Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite
{
    public class LocalSerialNumberManualDal : ISerialNumberManualDal
    {
        private readonly SQLiteConnection _sqliteConn;
        public LocalSerialNumberManualDal(SQLiteConnection sqliteConn)
        {
            _sqliteConn = sqliteConn;
        }

        public int Replace(SerialNumberManual serialNumber)
        {
            // Deleting before inserting in the same command leaves the new serial number as the
            // only row.
            var sql = @"DELETE FROM SerialNumberManual;
                INSERT INTO SerialNumberManual 
                (SerialNumber) VALUES (@SerialNumber)";

            return _sqliteConn.Execute(sql, serialNumber);
        }

        public SerialNumberManual Get()
        {
            var sql = "SELECT * FROM SerialNumberManual";
            // Returns null when the table is empty.
            return _sqliteConn.Query<SerialNumberManual>(sql).FirstOrDefault();
        }

        public int Delete()
        {
            return _sqliteConn.Execute("DELETE FROM SerialNumberManual");
        }

        public int DropTable()
        {
            // IF EXISTS stops repeated calls from failing. After this, Get and Replace need the
            // table to exist again, and nothing in this class recreates it.
            return _sqliteConn.Execute("DROP TABLE IF EXISTS SerialNumberManual");
        }
    }
}
