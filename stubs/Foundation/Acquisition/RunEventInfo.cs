// Stand-in for the Foundation acquisition service client library (outside this program); see README.md.
using System;

namespace BrimerelFisher.Foundation.Acquisition
{
    /// <summary>A run event of the run manager, for a sequence and sample.</summary>
    public class RunEventInfo
    {
        public RunEvent RunEvent { get; set; }
        public Guid SequenceId { get; set; }
        public Guid SampleId { get; set; }
        public bool IsError { get; set; }
        public InstrumentMessage InstrumentMessage { get; set; }
        public string[] FailedDeviceNames { get; set; }
    }

    /// <summary>A message an instrument sent with a run event.</summary>
    public class InstrumentMessage
    {
        public string Message { get; set; }
        public int ErrorCode { get; set; }
        public bool IsInstrumentError { get; set; }
    }
}
