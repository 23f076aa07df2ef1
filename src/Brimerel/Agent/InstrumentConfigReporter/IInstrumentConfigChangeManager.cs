/*
 * Declares three comparisons of LocalInstrumentConfiguration lists, each returning
 * InstConfigurationChange entries. The reporter treats a non-empty result from
 * UpdateCurrentConfiguredInstruments as the signal to save and republish its instrument list.
 */
using System.Collections.Generic;
using Brimerel.Agent.Service.Model.General;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.Agent.InstrumentConfigReporter
{
    public interface IInstrumentConfigChangeManager
    {
        List<InstConfigurationChange> UpdateCurrentConfiguredInstruments(List<LocalInstrumentConfiguration> currentlyConfigured);
        List<InstConfigurationChange> CheckForInstrumentConfigurationChanges(List<LocalInstrumentConfiguration> currentConfiguredInstruments);

        List<InstConfigurationChange> CheckInstrumentConfigurationChangesForSiiLatest(List<LocalInstrumentConfiguration> currentInstConfigSiiLatest);
    }
}
