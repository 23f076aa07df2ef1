namespace Brimerel.Agent.Service.Contracts.ServiceBundle
{
    /// <summary>The logbook entries and execution status of service bundle requests.</summary>
    public interface IServiceBundleLogbookManager
    {
        void AddLogBookEntryForSBUpload(ShareWithServiceType shareWith, string message, UploadData uploadData);

        void SendExecutionStatus(ServiceBundleState state, ShareWithServiceType shareWith, string serviceBundleId,
            string fileName, string message);
    }
}
