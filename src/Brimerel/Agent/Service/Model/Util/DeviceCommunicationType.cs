namespace Brimerel.Agent.Service.Model.Util
{
    /// <summary>The TNG communication type detected from the TNG version; plain (Http) until detected.</summary>
    public static class DeviceCommunicationType
    {
        public static DeviceDiType DeviceType { get; set; } = DeviceDiType.Http;
    }
}
