/*
 * Declares one method taking an UpdateInstrumentState plus an offline flag defaulting to false.
 */
using Brimerel.ICSCommon.Model.Inst;

namespace Agent.InstrumentConfigReporter.Acquisition
{
    public interface IDeviceConnectInstrumentState
    {
        void UpdateDCInstrumentStateToDashboard(UpdateInstrumentState updateState, bool isInstrumentStatusOffline = false);
    }
}
