/*
 * Holds one queued file upload: the source path, the cloud folder it goes to, who asked for it,
 * and its outcome.
 */
namespace Brimerel.Agent.Service.Model.SqliteModel
{
    /// <summary>A file waiting to be uploaded to the cloud, a row of UploadRequest5.</summary>
    public class LocalUploadRequest
    {
        /// <summary>
        /// Uses long, unlike the int ids of the other row classes.
        /// </summary>
        public long Id { get; set; }
        public string SourceFullFilePath { get; set; }
        public string CloudBaseFolderName { get; set; }
        public string CloudBaseFolderAssetId { get; set; }
        public string CloudSubFolder { get; set; }
        public string RequestedByUsername { get; set; }
        public string RequestedByPrincipalId { get; set; }
        /// <summary>
        /// IsCompleted and IsUploadSuccess are independent flags. A completed request can still be
        /// unsuccessful, and UploadError then holds the reason.
        /// </summary>
        public bool IsCompleted { get; set; }
        public bool IsUploadSuccess { get; set; }
        public string UploadError { get; set; }
        public string Metadata { get; set; }
        public string UploadTarget { get; set; }
        public string UploadData { get; set; }
    }
}
