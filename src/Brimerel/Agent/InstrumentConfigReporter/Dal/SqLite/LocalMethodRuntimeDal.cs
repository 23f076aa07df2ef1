/*
 * Stores method run times in MethodRunTime2 and their individual measurements in
 * MethodRunTimeMeasurement2, which links back through MethodRunTimeId. A run time is inserted
 * first so its id can be set on the measurements that follow. Reads join the two tables.
 * GetByMethodKey exposes each measurement's rowid so that DeleteMesurement can mark it through
 * IsDeleted instead of removing the row.
 */
using Dapper;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.SqliteModel;

namespace Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite
{
    public class LocalMethodRuntimeDal : ILocalMethodRuntimeDal
    {
        /// <summary>
        /// The caller supplies the connection, and this class never opens or disposes it.
        /// </summary>
        private readonly SQLiteConnection _sqliteConn;
        public LocalMethodRuntimeDal(SQLiteConnection sqliteConn)
        {
            _sqliteConn = sqliteConn;
        }

        public int Insert(LocalMethodRunTime methodRunTime)
        {
            // The trailing SELECT reads the id column of the row whose rowid was just assigned.
            // The value returned is therefore the table's id, not the raw rowid.
            const string sql = @"INSERT INTO MethodRunTime2 
            ( MethodKey, MongoId) VALUES 
            (@MethodKey,@MongoId);
            SELECT id from MethodRunTime2 where rowid = last_insert_rowid()";
            var generatedId = _sqliteConn.Query<int>(sql, methodRunTime).First();

            methodRunTime.Id = generatedId;
            return generatedId;
        }

        public List<LocalMethodRuntimeVm> GetByDeviceId(string deviceId)
        {
            // The inner join leaves out run times that have no measurements. This query has no
            // IsDeleted filter, so flagged measurements are included.
            var sql = @"
                SELECT s.Id,s.MethodKey,s.MongoId, a.MeasuredRunTime,a.MeasurementDate
                FROM MethodRunTime2 s
                INNER JOIN MethodRunTimeMeasurement2 a ON s.Id = a.MethodRunTimeId";
            return _sqliteConn.Query<LocalMethodRuntimeVm>(sql).ToList();
        }

        public int InsertRunTimeMeasurement(LocalMethodRunTimeMeasurement methodRunTimeMeasurement)
        {
            // Selecting last_insert_rowid() FROM the table yields one identical row per existing
            // row, and First() takes the value from the first of them.
            const string sql = @"INSERT INTO MethodRunTimeMeasurement2 
            ( MeasuredRunTime, MeasurementDate, MethodRunTimeId) VALUES 
            (@MeasuredRunTime,@MeasurementDate,@MethodRunTimeId);
            SELECT last_insert_rowid() from MethodRunTimeMeasurement2";
            return _sqliteConn.Query<int>(sql, methodRunTimeMeasurement).First();
        }

        public List<LocalMethodRuntimeVm> GetByMethodKey(string methodKey)
        {
            // Rows with IsDeleted set are skipped. MeasurementRowId carries the rowid that
            // DeleteMesurement expects.
            string sql = @"
                SELECT s.Id,s.MethodKey,s.MongoId, a.MeasuredRunTime,a.MeasurementDate,a.rowid as MeasurementRowId
                FROM MethodRunTime2 s
                INNER JOIN MethodRunTimeMeasurement2 a ON s.Id = a.MethodRunTimeId 
                WHERE s.MethodKey=@MethodKey AND a.IsDeleted=0";
            return _sqliteConn.Query<LocalMethodRuntimeVm>(sql, new { MethodKey = methodKey }).ToList();
        }

        public void DeleteMesurement(int rowid)
        {
            // Sets the flag on the row instead of deleting it, so GetByMethodKey stops returning
            // that measurement.
            string sql = @"
                update MethodRunTimeMeasurement2 set isdeleted = 1 where rowid =" + rowid;
            _sqliteConn.Query<bool>(sql);
        }

        public int InsertRunTimeMeasurements(List<LocalMethodRunTimeMeasurement> methodRunTimeMeasurements)
        {
            const string sql = @"INSERT INTO MethodRunTimeMeasurement2 
            ( MeasuredRunTime, MeasurementDate, MethodRunTimeId) VALUES 
            (@MeasuredRunTime,@MeasurementDate,@MethodRunTimeId);
            SELECT last_insert_rowid() from MethodRunTimeMeasurement2";
            // Dapper runs the command once per list element and returns the summed count of
            // affected rows. No generated ids are written back to the elements.
            return _sqliteConn.Execute(sql, methodRunTimeMeasurements);
        }

        public int InsertRunTimes(List<LocalMethodRunTime> methodRunTimes)
        {
            const string sql = @"INSERT INTO MethodRunTime2 
            ( MethodKey, MongoId) VALUES 
            (@MethodKey,@MongoId);
            SELECT id from MethodRunTime2 where rowid = last_insert_rowid()";
            // As with InsertRunTimeMeasurements, the result is a row count, and the Id of each
            // LocalMethodRunTime stays unset, unlike in Insert.
            return _sqliteConn.Execute(sql, methodRunTimes);
        }
    }
}
