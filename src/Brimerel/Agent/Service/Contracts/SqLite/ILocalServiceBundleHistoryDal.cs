/*
 * Declares the history of service bundle requests: insert, look up by request id or bundle file
 * name, list all, update a request's outcome, and delete pending or all entries.
 */
using System;
using System.Collections.Generic;
using Brimerel.Agent.Service.Model.SqliteModel;

namespace Brimerel.Agent.Service.Contracts.SqLite
{
    /// <summary>Persistence of LocalServiceBundleHistoryDal.</summary>
    public interface ILocalServiceBundleHistoryDal
    {
        int InsertServiceBundleHistory(LocalServiceBundleHistory serviceBundleHistory);
        /// <summary>
        /// Overwrites status, upload flag, timestamp, error, warnings and upload progress data
        /// together for one request id.
        /// </summary>
        int UpdateServiceBundleHistory(string requestId, string status, bool isUploaded, DateTime historyDate, string error, string warnings, string fileUploadProgressData);
        int DeletePendingServiceBundleHistory(string requestId);
        LocalServiceBundleHistory GetServiceBundleHistoryByRequestId(string requestId);
        LocalServiceBundleHistory GetServiceBundleHistoryBySbFileName(string sbFileName);
        List<LocalServiceBundleHistory> GetServiceBundleHistories();
        int DeleteAllServiceBundleHistory();
    }
}
