// Stand-in for the Foundation acquisition service client library (outside this program); see README.md.
using System;

namespace BrimerelFisher.Foundation.Acquisition
{
    /// <summary>One sample (row) of a sequence.</summary>
    public class AcquisitionSample
    {
        /// <summary>Number of user text slots a sample has (the agent reads slot 19).</summary>
        internal const int UserTextCount = 20;

        public Guid Id { get; set; }
        public string SampleId { get; set; }
        public string SampleName { get; set; }
        public SampleStatus Status { get; set; }
        public string Vial { get; set; }
        public string RawFileName { get; set; }
        public string RawFileNameFull { get; set; }
        public string InstrumentMethodFileName { get; set; }
        public string[] UserText { get; set; } = new string[UserTextCount];
    }
}
