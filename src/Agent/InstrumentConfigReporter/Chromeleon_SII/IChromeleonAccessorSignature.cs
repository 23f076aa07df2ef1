/*
 * Declares loading configuration and configured devices, setting up and triggering a watcher, and
 * an event delivering a ChromeleonInstrument list; the reporter calls InitializeSiiCmWatcher
 * before LoadConfiguration.
 */
using System;
using System.Collections.Generic;
using Brimerel.Agent.Service.Model.General;
using Brimerel.ICSCommon.Model.Inst;

namespace Agent.InstrumentConfigReporter.Chromeleon_SII
{
    public interface IChromeleonAccessorSignature
    {
        void LoadConfiguration();
        List<ChromeleonInstrument> LoadConfiguredDevices(bool isTriggeredFromWatcher= false);
        void InitializeSiiCmWatcher();        

        void SiiRegistryWatcherChanged();        

        event EventHandler<List<ChromeleonInstrument>> OnCmSiiConfigurationReceived;
    }
}
