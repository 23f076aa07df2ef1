// Stand-in for the Foundation acquisition service client library (outside this program); see README.md.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace BrimerelFisher.Foundation.Acquisition
{
    /// <summary>
    /// A connection to the service, answering from the state file. Each call reads the file, so it
    /// answers what the file holds now; changes are written back to it with the events the
    /// service raises for them. Once the file has been seen missing, the connection stays dead,
    /// as a connection to a service that shut down does.
    /// </summary>
    internal sealed class StateFileAcquisition : IAcquisition
    {
        private readonly object _lock = new object();
        private FoundationState _lastGood;
        private volatile bool _serviceGone;

        internal StateFileAcquisition(string statePath)
        {
            StatePath = statePath;
            Load();
        }

        internal string StatePath { get; }

        internal void MarkServiceGone()
        {
            _serviceGone = true;
        }

        public string DefaultInstrumentName
        {
            get { return Load().InstrumentName; }
        }

        public string[] GetInstrumentNames()
        {
            return new[] { Load().InstrumentName };
        }

        public InstrumentInfo GetInstrumentInfo(string instrumentName)
        {
            return new InstrumentInfo { Name = For(instrumentName).InstrumentName };
        }

        public DeviceStatusInfo[] GetDeviceStatus(string instrumentName)
        {
            return For(instrumentName).Devices.ToArray();
        }

        public RunStateInfo GetRunStateInfo(string instrumentName)
        {
            return For(instrumentName).RunState;
        }

        public Guid[] GetSequenceQueue(string instrumentName)
        {
            return For(instrumentName).Queue.ToArray();
        }

        public AcquisitionSequence GetSequence(string instrumentName, Guid sequenceId)
        {
            return For(instrumentName).Sequences.FirstOrDefault(s => s.Id == sequenceId);
        }

        public AcquisitionSample GetSample(string instrumentName, Guid sequenceId, Guid sampleId)
        {
            return GetSequence(instrumentName, sequenceId)?.AcquisitionSamples.FirstOrDefault(s => s.Id == sampleId);
        }

        public bool IsPaused(string instrumentName)
        {
            return For(instrumentName).IsPaused;
        }

        /// <summary>
        /// Adds the sequence to the end of the queue, or right behind the first (running) one
        /// when high priority. False when a sequence with that id is already known.
        /// </summary>
        public bool SubmitSequence(string instrumentName, AcquisitionSequence sequence, bool isHighPriority, bool enforceUser, CfrAuditData auditData)
        {
            if (sequence == null)
            {
                throw new ArgumentNullException(nameof(sequence));
            }
            var added = false;
            Change(instrumentName, state =>
            {
                if (sequence.Id == Guid.Empty)
                {
                    sequence.Id = Guid.NewGuid();
                }
                if (state.Sequences.Any(s => s.Id == sequence.Id))
                {
                    return null;
                }
                foreach (var sample in sequence.AcquisitionSamples.Where(s => s.Id == Guid.Empty))
                {
                    sample.Id = Guid.NewGuid();
                }
                state.Sequences.Add(sequence);
                state.Queue.Insert(isHighPriority ? Math.Min(1, state.Queue.Count) : state.Queue.Count, sequence.Id);
                added = true;
                return "SequenceListChanged";
            });
            return added;
        }

        public void Pause(string instrumentName)
        {
            Change(instrumentName, state =>
            {
                if (state.IsPaused)
                {
                    return null;
                }
                state.IsPaused = true;
                return "Paused";
            });
        }

        public void Resume(string instrumentName)
        {
            Change(instrumentName, state =>
            {
                if (!state.IsPaused)
                {
                    return null;
                }
                state.IsPaused = false;
                return "Resumed";
            });
        }

        /// <summary>Stops the current run: the run manager goes back to idle (WaitToStart).</summary>
        public void StopRun(string instrumentName)
        {
            Change(instrumentName, state =>
            {
                var idle = new RunStateInfo { RunState = RunState.WaitToStart };
                if (state.RunState.RunState == idle.RunState && state.RunState.SequenceId == Guid.Empty && !state.IsPaused)
                {
                    return null;
                }
                state.RunState = idle;
                state.IsPaused = false;
                return "RunStateChanged";
            });
        }

        /// <summary>
        /// Applies a change and writes the file back with the one event it raises (null: nothing
        /// changed, nothing written).
        /// </summary>
        private void Change(string instrumentName, Func<FoundationState, string> apply)
        {
            lock (_lock)
            {
                var state = For(instrumentName);
                var raised = apply(state);
                if (raised == null)
                {
                    return;
                }
                state.Events = new List<FoundationStateEvent> { new FoundationStateEvent { Event = raised } };
                state.Save(StatePath);
            }
        }

        private FoundationState For(string instrumentName)
        {
            var state = Load();
            if (!string.Equals(instrumentName, state.InstrumentName, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Unknown instrument '" + instrumentName + "'.", nameof(instrumentName));
            }
            return state;
        }

        private FoundationState Load()
        {
            lock (_lock)
            {
                if (!_serviceGone && !File.Exists(StatePath))
                {
                    _serviceGone = true;
                }
                if (_serviceGone)
                {
                    throw new IOException("Acquisition service is not running (no state file " + StatePath + ").");
                }
                try
                {
                    _lastGood = FoundationState.Parse(File.ReadAllText(StatePath));
                }
                catch (Exception ex) when (_lastGood != null && (ex is JsonException || ex is IOException))
                {
                    // The file is being rewritten: answer from the last complete content.
                }
                return _lastGood;
            }
        }
    }
}
