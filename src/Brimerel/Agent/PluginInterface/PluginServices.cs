namespace Brimerel.Agent.PluginInterface
{
    /// <summary>What the agent gives a plugin when starting it.</summary>
    public class PluginServices
    {
        public PluginServices(string foundationInstrumentName, PluginProgressNotifier progressNotifier, string pluginPath)
        {
            FoundationInstrumentName = foundationInstrumentName;
            ProgressNotifier = progressNotifier;
            PluginPath = pluginPath;
        }

        public string FoundationInstrumentName { get; }

        public PluginProgressNotifier ProgressNotifier { get; }

        /// <summary>The folder where plugins keep their files.</summary>
        public string PluginPath { get; }
    }
}
