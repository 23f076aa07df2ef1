// Stand-in for the cloud platform's shared model library (Brimerel.ICSCommon); see README.md.
namespace Brimerel.ICSCommon.Model.Inst
{
    /// <summary>The status of one device of the instrument.</summary>
    public class DeviceStatusData
    {
        public string FoundationDeviceName { get; set; }
        public string FoundationDeviceNameDisplay { get; set; }
        public string Status { get; set; }
        public string StatusDisplay { get; set; }
        public bool IsDetached { get; set; }
        public bool IsError { get; set; }
    }
}
