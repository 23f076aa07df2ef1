namespace Brimerel.Agent.PluginInterface.Model
{
    /// <summary>An instrument a plugin serves: its Foundation instrument name and display name.</summary>
    public class PluginInstrument
    {
        public string FoundationInstrumentName { get; set; }
        public string DisplayName { get; set; }
    }
}
