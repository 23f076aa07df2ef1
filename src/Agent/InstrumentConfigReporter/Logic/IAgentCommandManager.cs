/*
 * Declares processing commands from an UpdateInstrumentStateResponse and a separate user access
 * monitoring pass.
 */
using Brimerel.ICSCommon.Model.Inst;

namespace Agent.InstrumentConfigReporter.Logic
{
    public interface IAgentCommandManager
    {
        void ProcessCommands(UpdateInstrumentStateResponse updateResponse);

        void ProcessUserAccessMonitor();
    }
}
