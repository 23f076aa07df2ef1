/*
 * Declares one parameterless call that updates device status and acquisition detail.
 */
namespace Brimerel.Agent.InstrumentConfigReporter.ChromeleonManager
{
    public interface ICmUpdateInstrumentStatusOnCloud
    {
        void UpdateDeviceStatusAndAcqDetail();
    }
}
