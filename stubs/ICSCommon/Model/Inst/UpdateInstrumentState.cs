// Stand-in for the cloud platform's shared model library (Brimerel.ICSCommon); see README.md.
namespace Brimerel.ICSCommon.Model.Inst
{
    /// <summary>The instrument status the agent reports to the cloud gateway.</summary>
    public class UpdateInstrumentState
    {
        /// <summary>Id of the last cloud command the agent has seen, so the cloud sends only newer ones.</summary>
        public long LastCommandSeenByAgent { get; set; }

        /// <summary>The active user name, ASCII in Base64.</summary>
        public string ActiveUser { get; set; }
        public string ActiveUserPrincipalId { get; set; }
        public RunManagerStatus RunManagerStatus { get; set; }
        public AcqQueue AcqQueue { get; set; }
        public DeviceStatusData[] DeviceStatuses { get; set; }
        public RTUpdate RTUpdate { get; set; }
        public UpdateRuntimeEstimate UpdateRuntimeEstimate { get; set; }
    }
}
