namespace Brimerel.Agent.Service.Contracts.DeviceCommunication
{
    /// <summary>What a device-integration service answers on discover/device.</summary>
    public class SystemInformationDI
    {
        public string ModelName { get; set; }
        public string Type { get; set; }
        public string SerialNumber { get; set; }
    }
}
