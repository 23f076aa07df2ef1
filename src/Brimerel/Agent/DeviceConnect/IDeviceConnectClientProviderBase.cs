namespace Brimerel.Agent.DeviceConnect
{
    /// <summary>The agent's connection to Device Connect.</summary>
    public interface IDeviceConnectClientProviderBase
    {
        bool IsConnected { get; }

        /// <summary>The device id the connection is made for; empty before registration.</summary>
        string DeviceId { get; }

        /// <summary>Reconnects; force renews the connection even when it looks alive.</summary>
        void Renew(bool force, string deviceId);
    }
}
