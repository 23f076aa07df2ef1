namespace Brimerel.Agent.Service.Model.DeviceConnect
{
    /// <summary>The Device Connect client the agent uses, from the DeviceConnectClient app setting.</summary>
    public enum DeviceConnectClientTypes
    {
        Sysadex,
        DeepLaser
    }
}
