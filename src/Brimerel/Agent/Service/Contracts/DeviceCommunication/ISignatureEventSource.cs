using System;

namespace Brimerel.Agent.Service.Contracts.DeviceCommunication
{
    /// <summary>The signature events that the devices call back with.</summary>
    public interface ISignatureEventSource
    {
        event EventHandler<ServerEventArgs> OnSignatureEvent;

        void InvokeSignatureEvent(string eventName, object eventDetails);

        DeviceServerResult RegisterForSignature();

        DeviceServerResult DeRegisterSignature();
    }
}
