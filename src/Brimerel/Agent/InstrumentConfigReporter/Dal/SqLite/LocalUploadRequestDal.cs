/*
 * Keeps a queue of file upload requests in the SQLite table UploadRequest5, accessed through
 * Dapper. Insert adds a pending request and returns its row Id. GetNextUploadFile and
 * CountPendingUploadRequests read the rows not yet completed, and UpdateIsCompleted closes one
 * request with success inferred from its error text. CancelAllUploadRequests closes every pending
 * request except those with UploadTarget 1, and DeleteAllUploadRequests empties the table.
 */
using Dapper;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.SqliteModel;
using System.Data.SQLite;
using System;
using System.Linq;

namespace Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite
{
    public class LocalUploadRequestDal : ILocalUploadRequestDal
    {
        private readonly SQLiteConnection _sqliteConn;

        public LocalUploadRequestDal(SQLiteConnection sqliteConn)
        {
            this._sqliteConn = sqliteConn;
        }

        /// <summary>
        /// Parameters are taken from the same-named properties of localUploadRequest, and
        /// last_insert_rowid() in the same batch returns the Id of the row just inserted.
        /// </summary>
        public int Insert(LocalUploadRequest localUploadRequest)
        {
            var sql = "INSERT INTO UploadRequest5\r\n" +
                              "            ( SourceFullFilePath, CloudBaseFolderName, CloudBaseFolderAssetId, CloudSubFolder, RequestedByUsername, RequestedByPrincipalId, Metadata, UploadTarget,UploadData) VALUES \r\n" +
                              "            (@SourceFullFilePath,@CloudBaseFolderName,@CloudBaseFolderAssetId,@CloudSubFolder,@RequestedByUsername,@RequestedByPrincipalId,@Metadata,@UploadTarget,@UploadData);\r\n" +
                              "            select last_insert_rowid()";

            return _sqliteConn.Query<int>(sql, localUploadRequest, null, true).First();
        }
        /// <summary>
        /// Pending rows are ordered by highest UploadTarget first, then oldest Id; the result is
        /// null when nothing is pending.
        /// </summary>
        public LocalUploadRequest GetNextUploadFile()
        {
            const string sql = "SELECT * FROM UploadRequest5 WHERE IsCompleted=0 ORDER BY UploadTarget DESC, Id ASC";

            return _sqliteConn.Query<LocalUploadRequest>(sql).ToList().FirstOrDefault();
        }

        public int CountPendingUploadRequests()
        {
            const string sql = "SELECT count(*) as COUNT FROM UploadRequest5 WHERE IsCompleted=0";

            return _sqliteConn.Query<int>(sql).FirstOrDefault();
        }

        /// <summary>
        /// An id of 0 is rejected. Success is 1 only when uploadError is null, so even an empty
        /// error string counts as a failure. The method throws if no row has this id.
        /// </summary>
        public int UpdateIsCompleted(long id, string uploadError, string uploadData)
        {
            if (id == 0) { throw new ArgumentException(); }

            const string sql = "UPDATE UploadRequest5 SET IsCompleted=1, IsUploadSuccess=@IsUploadSuccess, UploadError=@UploadError, UploadData=@UploadData WHERE Id=@Id";
            int rowsUpdated = _sqliteConn.Execute(sql, new
            {
                Id = id,
                IsUploadSuccess = uploadError != null ? 0 : 1,
                UploadError = uploadError,
                UploadData = uploadData
            });

            if (rowsUpdated == 0)
            {
                throw new Exception("rows updated was 0 for UpdateIsUploaded");
            }

            return rowsUpdated;
        }

        /// <summary>
        /// Requests with UploadTarget 1 stay pending; the return value is how many requests were
        /// cancelled.
        /// </summary>
        public int CancelAllUploadRequests()
        {
            string cancelledUploadError = "user cancelled";
            const string sql = "UPDATE UploadRequest5 SET IsCompleted=1, IsUploadSuccess=0, UploadError=@UploadError WHERE IsCompleted=0 AND UploadTarget<>1";

            return _sqliteConn.Execute(sql, new { UploadError = cancelledUploadError });
        }

        public int DeleteAllUploadRequests()
        {
            const string sql = @"DELETE FROM UploadRequest5";

            return _sqliteConn.Execute(sql);
        }
    }
}
