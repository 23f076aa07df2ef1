/*
 * Declares inserting or updating history for the currently configured instruments, returning a
 * string result.
 */
using System.Collections.Generic;
using Brimerel.Agent.Service.Model.General;

namespace Brimerel.Agent.InstrumentConfigReporter
{
    public interface IInstrumentConfigurationHistoryManager
    {
        string InsertOrUpdateInstrumentConfigurationHistory(List<LocalInstrumentConfiguration> currentlyConfiguredInst);
    }
}
