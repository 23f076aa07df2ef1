// Stand-in for the cloud platform's shared model library (Brimerel.ICSCommon); see README.md.
using System.Collections.Generic;
using System.Linq;

namespace Brimerel.ICSCommon.Model.Inst
{
    /// <summary>The acquisition queue: its sequences and the sample and sequence totals.</summary>
    public class AcqQueue
    {
        public List<AcqQueueSequence> Sequences { get; set; }
        public int Queue_SamplesTotal { get; set; }
        public int Queue_SamplesCompleted { get; set; }
        public int Queue_SequencesTotal { get; set; }
        public int Queue_SequencesCompleted { get; set; }

        /// <summary>The samples of all sequences, in queue order.</summary>
        public IEnumerable<AcqQueueSample> AllSamples()
        {
            if (Sequences == null)
            {
                return Enumerable.Empty<AcqQueueSample>();
            }
            return Sequences.Where(s => s?.Samples != null).SelectMany(s => s.Samples);
        }
    }
}
