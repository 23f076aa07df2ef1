/*
 * Declares one request that builds a service bundle from its arguments and records who asked, the
 * service request and comment, the local folder and file name, whether to upload, and whom to
 * share it with.
 */
using Brimerel.Agent.Service.Model.General;

namespace Brimerel.Agent.Service.Contracts.ServiceBundle
{
    /// <summary>Makes service bundles (diagnostic archives) and shares or uploads them.</summary>
    public interface IServiceBundleManager
    {
        void GenerateServiceBundleRequest(ServiceBundleArgs serviceBundleArgs, string requestedByUserName,
            string requestedByPrincipalId, string serviceRequestNumber, string comment, bool isRequestedLocally,
            bool uploadToCloud, string localFolder, string fileName, ShareWithServiceType shareWith,
            string shareWithContact, string signatureBroadcastQueueId);
    }
}
