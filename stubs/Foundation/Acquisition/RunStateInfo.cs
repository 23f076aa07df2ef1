// Stand-in for the Foundation acquisition service client library (outside this program); see README.md.
using System;

namespace BrimerelFisher.Foundation.Acquisition
{
    /// <summary>The run manager's state and the sequence and sample it works on (empty ids when idle).</summary>
    public class RunStateInfo
    {
        public RunState RunState { get; set; }
        public Guid SequenceId { get; set; }
        public Guid SampleId { get; set; }

        public override string ToString()
        {
            return string.Format("{0} (sequence {1}, sample {2})", RunState, SequenceId, SampleId);
        }
    }
}
