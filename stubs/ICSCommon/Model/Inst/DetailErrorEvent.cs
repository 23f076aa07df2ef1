// Stand-in for the cloud platform's shared model library (Brimerel.ICSCommon); see README.md.
using System.Collections.Generic;

namespace Brimerel.ICSCommon.Model.Inst
{
    /// <summary>An instrument error: a run event flagged as error, or an error run state.</summary>
    public class DetailErrorEvent
    {
        public string ErrorType { get; set; }
        public string Error { get; set; }

        /// <summary>Unix time, seconds.</summary>
        public long ErrorTimestamp { get; set; }
        public string InstrumentName { get; set; }
        public string[] FailedDevices { get; set; }
        public string RunEvent { get; set; }
        public string RunState { get; set; }
        public string SequenceId { get; set; }
        public string SequenceName { get; set; }
        public string SampleName { get; set; }

        /// <summary>One line of the fields that are set, e.g. "ErrorType: StateError, Error: ErrorPaused, Instrument: X".</summary>
        public string ToSummary()
        {
            var parts = new List<string>();
            Add(parts, "ErrorType", ErrorType);
            Add(parts, "Error", Error);
            Add(parts, "Instrument", InstrumentName);
            if (FailedDevices != null && FailedDevices.Length > 0)
            {
                Add(parts, "FailedDevices", string.Join(" ", FailedDevices));
            }
            Add(parts, "RunEvent", RunEvent);
            Add(parts, "RunState", RunState);
            Add(parts, "Sequence", SequenceName);
            Add(parts, "Sample", SampleName);
            return string.Join(", ", parts);
        }

        private static void Add(List<string> parts, string name, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                parts.Add(name + ": " + value);
            }
        }
    }
}
