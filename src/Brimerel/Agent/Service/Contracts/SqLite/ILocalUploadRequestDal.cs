/*
 * Declares the queue of upload requests: enqueue, fetch the next file, count pending, mark one
 * completed with its error and data, cancel all, delete all.
 */
using Brimerel.Agent.Service.Model.SqliteModel;

namespace Brimerel.Agent.Service.Contracts.SqLite
{
    /// <summary>Persistence of LocalUploadRequestDal.</summary>
    public interface ILocalUploadRequestDal
    {
        int Insert(LocalUploadRequest localUploadRequest);
        LocalUploadRequest GetNextUploadFile();
        int CountPendingUploadRequests();
        int UpdateIsCompleted(long id, string uploadError, string uploadData);
        int CancelAllUploadRequests();
        int DeleteAllUploadRequests();
    }
}
