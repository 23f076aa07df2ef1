/*
 * Holds three sets of sequence id strings, one each for started, queued and terminated sequences.
 * Callers add ids one at a time, each set keeps an id only once however often it is added, and
 * Clear empties all three together.
 */
using System.Collections.Generic;

namespace Agent.InstrumentConfigReporter.Acquisition


{
	public class DetectTerminatedSequence
	{
		public HashSet<string> SequenceIdsStarted = new HashSet<string>();
		public HashSet<string> SequenceIdsQueued = new HashSet<string>();
		public HashSet<string> SequenceIdsTerminated = new HashSet<string>();

		public void AddSequenceStarted(string id)
		{
			if(!SequenceIdsStarted.Contains(id))
			{
				SequenceIdsStarted.Add(id);
			}
		}

		public void AddSequenceQueued(string id)
		{
			if(!SequenceIdsQueued.Contains(id))
			{
				SequenceIdsQueued.Add(id);
			}
		}

		public void AddSequenceTerminated(string id)
		{
			if(!SequenceIdsTerminated.Contains(id))
			{
				SequenceIdsTerminated.Add(id);
			}
		}

		public void Clear()
		{
			SequenceIdsStarted.Clear();
			SequenceIdsQueued.Clear();
			SequenceIdsTerminated.Clear();
		}
	}
}
