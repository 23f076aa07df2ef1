// Stand-in for the cloud platform's shared model library (Brimerel.ICSCommon); see README.md.
namespace Brimerel.ICSCommon.Model.Inst
{
    public class AcqQueueSample
    {
        public string Id { get; set; }
        public string RawFileName { get; set; }
        public string InstMethodFileName { get; set; }
        public AcqQueueSampleStatus Status { get; set; }
        public SampleRunTimeEstimate SampleRunTimeEstimate { get; set; }
    }

    public enum AcqQueueSampleStatus
    {
        WAITING = 0,
        RUNNING = 1,
        Ended = 2
    }
}
