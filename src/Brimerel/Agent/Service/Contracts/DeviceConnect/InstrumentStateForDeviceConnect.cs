/*
 * Carries one instrument's dashboard state as plain settable properties; the lower-case property
 * names are used as they stand.
 */
using System.Collections.Generic;

namespace Brimerel.Agent.Service.Contracts.DeviceConnect
{
    /// <summary>The instrument state shown on the Device Connect dashboard; times are in seconds.</summary>
    public class InstrumentStateForDeviceConnect
    {
        public string deviceId { get; set; }
        public string instrumentName { get; set; }
        public string description { get; set; }
        public string serialNumber { get; set; }
        /// <summary>
        /// A long count of seconds, as the type's note says, not a DateTime.
        /// </summary>
        public long lastStatusUpdateTimestamp { get; set; }
        public string currentOperator { get; set; }
        public List<string> instrumentConfiguration { get; set; }
        /// <summary>
        /// remainingTime and totalTime are second counts too: 300 remaining of a 1200 total means a
        /// quarter of the run is left.
        /// </summary>
        public long remainingTime { get; set; }
        public long totalTime { get; set; }
        public string status { get; set; }
        public string processStatusColor { get; set; }
        public string currentSampleQueue { get; set; }
    }
}
