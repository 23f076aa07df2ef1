namespace Brimerel.Agent.Service.Contracts.DeviceCommunication
{
    /// <summary>Takes an event that a device service called back with, and raises it.</summary>
    public interface IDeviceEventInvoker
    {
        void Invoke(string eventName, object eventDetails);
    }
}
