/*
 * Records service bundle requests in the ServiceBundleHistory3 table. A request is inserted once
 * and later updated in place, found by RequestId, as its status, upload flag, progress, error and
 * warnings change. It can be deleted only while its status is still Pending. Reads fetch one entry
 * by request id or by bundle file name, or the newest 25 entries.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.SqliteModel;

namespace Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite
{
    public class LocalServiceBundleHistoryDal : ILocalServiceBundleHistoryDal
    {
        private readonly SQLiteConnection _sqliteConn;
        public LocalServiceBundleHistoryDal(SQLiteConnection sqliteConn)
        {
            _sqliteConn = sqliteConn;
        }

        public int InsertServiceBundleHistory(LocalServiceBundleHistory serviceBundleHistory)
        {
            // The insert and last_insert_rowid() share one command. The generated id is stored on
            // the passed object and returned.
            const string sql = @"INSERT INTO ServiceBundleHistory3
            (RequestId,ServiceBundleName,ServiceBundleFullPath,ServiceBundleStatus,Type,RequestedByUsername,
             RequestedByPrincipalId,RequestTargetDay,GenerationTimeMinutes,MSSerialNumber,
             FileUploadProgressData,HistoryDate,Error,Warnings,IsUploaded) VALUES 
            (@RequestId,@ServiceBundleName,@ServiceBundleFullPath,@ServiceBundleStatus,@Type,@RequestedByUsername,
             @RequestedByPrincipalId,@RequestTargetDay,@GenerationTimeMinutes,@MSSerialNumber,
            @FileUploadProgressData,@HistoryDate,@Error,@Warnings,@IsUploaded);
            select last_insert_rowid()";
            var generatedId = _sqliteConn.Query<int>(sql, serviceBundleHistory).First();
            serviceBundleHistory.Id = generatedId;
            return generatedId;
        }

        public int UpdateServiceBundleHistory(string requestId, string status, bool isUploaded, DateTime historyDate, string error, string warnings, string fileUploadProgressData)
        {
            // Only status, upload flag, date, progress data, error and warnings are overwritten;
            // name, path, requester and the other columns keep their inserted values. Every row
            // with this RequestId is updated.
            const string sql = @"UPDATE ServiceBundleHistory3 SET ServiceBundleStatus=@ServiceBundleStatus,IsUploaded=@IsUploaded,HistoryDate=@HistoryDate,FileUploadProgressData=@FileUploadProgressData,Error=@Error,Warnings=@Warnings WHERE RequestId=@RequestId";
            return _sqliteConn.Query<int>(sql, new { RequestId = requestId, ServiceBundleStatus = status, IsUploaded = isUploaded, HistoryDate = historyDate, FileUploadProgressData = fileUploadProgressData, Error = error, Warnings = warnings }).FirstOrDefault();
        }

        public int DeletePendingServiceBundleHistory(string requestId)
        {
            // The status must equal the literal "Pending", so a request that has moved to any
            // other status is left in place.
            return _sqliteConn.Query<int>("DELETE FROM ServiceBundleHistory3 WHERE RequestId=@RequestId AND ServiceBundleStatus=@ServiceBundleStatus", new { RequestId = requestId, ServiceBundleStatus = "Pending" }).FirstOrDefault();
        }
        public LocalServiceBundleHistory GetServiceBundleHistoryByRequestId(string requestId)
        {
            var sql = "SELECT * FROM ServiceBundleHistory3 WHERE RequestId=@RequestId";
            // Returns the first row with that RequestId, or null.
            return _sqliteConn.Query<LocalServiceBundleHistory>(sql, new { RequestId = requestId }).FirstOrDefault();
        }
        public LocalServiceBundleHistory GetServiceBundleHistoryBySbFileName(string sbFileName)
        {
            var sql = "SELECT * FROM ServiceBundleHistory3 WHERE ServiceBundleName=@ServiceBundleName";
            // Matches on ServiceBundleName, which is the file name rather than the full path held
            // in ServiceBundleFullPath.
            return _sqliteConn.Query<LocalServiceBundleHistory>(sql, new { ServiceBundleName = sbFileName }).FirstOrDefault();
        }
        public List<LocalServiceBundleHistory> GetServiceBundleHistories()
        {
            // Sorts newest first by HistoryDate and caps the result at 25 rows. Older rows stay in
            // the table.
            var sql = "SELECT * FROM ServiceBundleHistory3 order by HistoryDate DESC LIMIT 25";
            return _sqliteConn.Query<LocalServiceBundleHistory>(sql).ToList();
        }

        public int DeleteAllServiceBundleHistory()
        {
            // Removes every history row, whatever its status.
            return _sqliteConn.Execute(" DELETE FROM ServiceBundleHistory3");
        }
    }
}
