namespace Brimerel.Agent.Service.Contracts.DeviceConnect
{
    /// <summary>Publishes the instrument state to the Device Connect dashboard.</summary>
    public interface IDashboardInstrumentStatusWebInternal
    {
        void UpdateInstrumentState(InstrumentStateForDeviceConnect instrumentState);
    }
}
