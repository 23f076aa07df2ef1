// Stand-in for the Foundation acquisition service client library (outside this program); see README.md.
using BrimerelFisher.Foundation.Configuration;

namespace BrimerelFisher.Foundation.Acquisition
{
    /// <summary>One device of the instrument and its current status.</summary>
    public class DeviceStatusInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public DeviceType DeviceType { get; set; }
        public DeviceStatus Status { get; set; }
        public bool IsDetached { get; set; }
        public bool IsError { get; set; }
    }
}
