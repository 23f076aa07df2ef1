// Stand-in for the Foundation acquisition service client library (outside this program); see README.md.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace BrimerelFisher.Foundation.Acquisition
{
    /// <summary>
    /// The content of the state file that stands in for the acquisition service: the instrument,
    /// its devices, the run state, the known sequences, the queue and the events to raise.
    /// </summary>
    internal sealed class FoundationState
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            Converters = { new StringEnumConverter() }
        };

        public string InstrumentName { get; set; }
        public List<DeviceStatusInfo> Devices { get; set; }
        public RunStateInfo RunState { get; set; }
        public bool IsPaused { get; set; }
        /// <summary>Every sequence the service knows, queued or finished.</summary>
        public List<AcquisitionSequence> Sequences { get; set; }
        /// <summary>Ids of the queued sequences, in queue order.</summary>
        public List<Guid> Queue { get; set; }
        /// <summary>Events the monitor raises when it sees this content for the first time.</summary>
        public List<FoundationStateEvent> Events { get; set; }

        internal static FoundationState Parse(string json)
        {
            var state = JsonConvert.DeserializeObject<FoundationState>(json, Settings);
            if (state == null)
            {
                throw new JsonSerializationException("The Foundation state file is empty.");
            }
            state.Devices = state.Devices ?? new List<DeviceStatusInfo>();
            state.RunState = state.RunState ?? new RunStateInfo();
            state.Sequences = state.Sequences ?? new List<AcquisitionSequence>();
            state.Queue = state.Queue ?? new List<Guid>();
            state.Events = state.Events ?? new List<FoundationStateEvent>();
            foreach (var sequence in state.Sequences)
            {
                sequence.AcquisitionSamples = sequence.AcquisitionSamples ?? new List<AcquisitionSample>();
                foreach (var sample in sequence.AcquisitionSamples)
                {
                    // A sample always has all its user text slots.
                    var userText = sample.UserText ?? new string[0];
                    if (userText.Length < AcquisitionSample.UserTextCount)
                    {
                        Array.Resize(ref userText, AcquisitionSample.UserTextCount);
                    }
                    sample.UserText = userText;
                }
            }
            return state;
        }

        internal void Save(string path)
        {
            File.WriteAllText(path, JsonConvert.SerializeObject(this, Settings));
        }
    }

    /// <summary>
    /// One event listed in the state file. Event is the name of the AcquisitionMonitor event;
    /// the other members fill its event args.
    /// </summary>
    internal sealed class FoundationStateEvent
    {
        public string Event { get; set; }
        public RunEvent? RunEvent { get; set; }
        public RunState? RunState { get; set; }
        public Guid SequenceId { get; set; }
        public Guid SampleId { get; set; }
        public bool IsError { get; set; }
        public InstrumentMessage InstrumentMessage { get; set; }
        public string[] FailedDeviceNames { get; set; }
    }
}
