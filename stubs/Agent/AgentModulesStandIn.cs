// Stand-in for the agent's service bundle, service contact, symptom code, TNG event logic and signature processing modules (outside this program): records each call and does nothing else; see README.md.
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.Logic;
using Brimerel.Agent.Service.Contracts.ServiceBundle;
using Brimerel.Agent.Service.Model.General;

namespace Brimerel.Agent.Service.Stubs
{
    /// <summary>
    /// Records each call to the file of the cloud stand-in. The TNG event logic and the signature
    /// processing modules have no member this module calls.
    /// </summary>
    public class AgentModulesStandIn : IServiceBundleManager, IServiceBundleLogbookManager,
        IServiceContactInfoManager, ISymptomCodeManager, ITNGEventLogic, ISignatureProcessingManager
    {
        public void GenerateServiceBundleRequest(ServiceBundleArgs serviceBundleArgs, string requestedByUserName,
            string requestedByPrincipalId, string serviceRequestNumber, string comment, bool isRequestedLocally,
            bool uploadToCloud, string localFolder, string fileName, ShareWithServiceType shareWith,
            string shareWithContact, string signatureBroadcastQueueId)
        {
            CloudRecorder.Record(nameof(GenerateServiceBundleRequest), new
            {
                serviceBundleArgs, requestedByUserName, requestedByPrincipalId, serviceRequestNumber, comment,
                isRequestedLocally, uploadToCloud, localFolder, fileName, shareWith, shareWithContact,
                signatureBroadcastQueueId
            });
        }

        public void AddLogBookEntryForSBUpload(ShareWithServiceType shareWith, string message, UploadData uploadData)
        {
            CloudRecorder.Record(nameof(AddLogBookEntryForSBUpload), new { shareWith, message, uploadData });
        }

        public void SendExecutionStatus(ServiceBundleState state, ShareWithServiceType shareWith, string serviceBundleId,
            string fileName, string message)
        {
            CloudRecorder.Record(nameof(SendExecutionStatus), new { state, shareWith, serviceBundleId, fileName, message });
        }

        public void SendServiceContactInfoToSignatureDB()
        {
            CloudRecorder.Record(nameof(SendServiceContactInfoToSignatureDB), null);
        }

        public void RefreshSymptomCodes()
        {
            CloudRecorder.Record(nameof(RefreshSymptomCodes), null);
        }
    }
}
