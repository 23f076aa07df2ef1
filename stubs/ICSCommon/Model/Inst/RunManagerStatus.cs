// Stand-in for the cloud platform's shared model library (Brimerel.ICSCommon); see README.md.
namespace Brimerel.ICSCommon.Model.Inst
{
    /// <summary>What the run manager is doing: the active sequence and sample and the run state.</summary>
    public class RunManagerStatus
    {
        public string Instrument { get; set; }
        public string SequenceId { get; set; }
        public string Sequence { get; set; }
        public string SampleId { get; set; }
        public string SampleName { get; set; }
        public string VialPosition { get; set; }
        public string Instmethod { get; set; }
        public string InstMethodFullPath { get; set; }
        public string Rawfile { get; set; }
        public string RawfileFullPath { get; set; }
        public bool IsPaused { get; set; }
        public string Status { get; set; }
        public string RunStateDisplay { get; set; }
        public RunStateSummary StatusSummary { get; set; }
        public string WorkingOn { get; set; }
        public string Operator { get; set; }
    }

    public enum RunStateSummary
    {
        Unknown = 0,
        Ready = 1,
        WaitingToStart = 2,
        Preparing = 3,
        Running = 4,
        Paused = 5,
        Error = 6
    }
}
