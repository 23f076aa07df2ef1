namespace Brimerel.Agent.PluginInterface.Model
{
    /// <summary>What a started plugin adds to a service bundle (no member is read by this module).</summary>
    public class InstrumentServiceBundleData
    {
    }
}
