// Stand-in for the cloud platform's shared model library (Brimerel.ICSCommon); see README.md.
using System;
using System.Collections.Generic;

namespace Brimerel.ICSCommon.Model.Inst
{
    public class AcqQueueSequence
    {
        public string SequenceId { get; set; }
        public string SequenceName { get; set; }
        public AcqSequenceStatus Status { get; set; }
        public bool IsAnonymousSampleMode { get; set; }
        public int? AnonymousSequenceNumber { get; set; }
        public List<AcqQueueSample> Samples { get; set; }
    }

    public enum AcqSequenceStatus
    {
        Pending = 0,
        Ongoing = 1,
        Completed = 2
    }

    /// <summary>A sequence recently in the queue and when it was last seen there.</summary>
    public class RecentAcqQueueSequence
    {
        public AcqQueueSequence Sequence { get; set; }
        public DateTime DateAdded { get; set; }
    }
}
