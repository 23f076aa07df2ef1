using System;

namespace Brimerel.Agent.Service.Contracts.DeviceCommunication
{
    /// <summary>Communication with a device-integration service (TNG): event registration and service bundles.</summary>
    public interface IDeviceCommunicationManager
    {
        /// <summary>Raised when the service calls back with a registered event.</summary>
        event EventHandler<ServerEventArgs> OnServerEvent;

        DeviceServerResult Register(DeviceCommunicationEventType eventType, string topic);

        DeviceServerResult DeRegister(DeviceCommunicationEventType eventType, string topic);

        DeviceServerResult GenerateServiceBundle(string outputDirPath, string requestTargetDay);
    }
}
