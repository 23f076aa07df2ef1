/*
 * Holds one service bundle request and its result. Most values, including the target day and the
 * generation time, are kept as text with no parsing here.
 */
using System;

namespace Brimerel.Agent.Service.Model.SqliteModel
{
    /// <summary>A service bundle request and its outcome, a row of ServiceBundleHistory3.</summary>
    public class LocalServiceBundleHistory
    {
        public int Id { get; set; }
        public string RequestId { get; set; }
        public string ServiceBundleName { get; set; }
        public string ServiceBundleFullPath { get; set; }
        public string ServiceBundleStatus { get; set; }
        public string Type { get; set; }
        public string RequestedByUsername { get; set; }
        public string RequestedByPrincipalId { get; set; }
        /// <summary>
        /// This is a string, unlike ServiceBundleArgs.RequestTargetDay, which is a DateTime?;
        /// callers convert between the two.
        /// </summary>
        public string RequestTargetDay { get; set; }
        public string GenerationTimeMinutes { get; set; }
        public string MSSerialNumber { get; set; }
        public string FileUploadProgressData { get; set; }
        public DateTime HistoryDate { get; set; }
        public string Error { get; set; }
        public string Warnings { get; set; }
        /// <summary>
        /// Defaults to false, so a new history row counts as not uploaded until this is set.
        /// </summary>
        public bool IsUploaded { get; set; }
    }
}
