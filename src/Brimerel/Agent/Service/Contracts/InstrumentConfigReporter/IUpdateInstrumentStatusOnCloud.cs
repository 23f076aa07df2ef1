using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.Agent.Service.Contracts.InstrumentConfigReporter
{
    /// <summary>Sends the instrument state to the cloud and the dashboard.</summary>
    public interface IUpdateInstrumentStatusOnCloud
    {
        void SendUpdateState(UpdateInstrumentState updateState);
    }
}
