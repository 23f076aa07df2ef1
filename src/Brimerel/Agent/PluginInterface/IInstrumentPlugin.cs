using System.Collections.Generic;
using Brimerel.Agent.PluginInterface.Model;

namespace Brimerel.Agent.PluginInterface
{
    /// <summary>A plugin that reads system information from the instruments it knows.</summary>
    public interface IInstrumentPlugin
    {
        /// <summary>The Foundation instrument names the plugin serves.</summary>
        List<PluginInstrument> PluginBaseName { get; }

        /// <summary>True when the plugin's instrument software is installed on this computer.</summary>
        bool IsInstalled { get; }

        /// <summary>Set by the loader once Startup was called.</summary>
        bool IsStarted { get; set; }

        void Startup(PluginServices pluginServices);

        /// <summary>The system information of the instrument, or null when the plugin cannot tell.</summary>
        InstrumentSystemInfo RequestInstrumentSystemInfo(string foundationInstrumentName);

        InstrumentServiceBundleData GetDataForServiceBundle();

        void Shutdown();
    }
}
