namespace Brimerel.Agent.Service.Contracts.DeviceCommunication
{
    /// <summary>The kind of event the agent registers for with TNG.</summary>
    public enum DeviceCommunicationEventType
    {
        ServiceBundleEvent
    }
}
