// Stand-in for the cloud platform's shared model library (Brimerel.ICSCommon); see README.md.
namespace Brimerel.ICSCommon.Model.Inst
{
    /// <summary>A sequence that was queued, started, completed, aborted or terminated.</summary>
    public class AddSequenceActivityEventDetail
    {
        public AddSequenceEventType AddSequenceEventType { get; set; }
        public string SequenceId { get; set; }
        public string SequenceName { get; set; }
        public int SampleCountTotal { get; set; }
        public int SampleCountCompleted { get; set; }
        public bool IsAnonymousSampleMode { get; set; }
        public int? AnonymousSequenceNumber { get; set; }
    }

    public enum AddSequenceEventType
    {
        Pending = 0,
        Started = 1,
        Executing = 2,
        Completed = 3,
        Aborted = 4,
        Terminated = 5
    }
}
