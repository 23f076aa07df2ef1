namespace Brimerel.Agent.InstrumentPlugin.Util
{
    /// <summary>
    /// Marks the assembly of the built-in instrument plugins: PluginModule scans the assembly of this type
    /// for IInstrumentPlugin classes. This program has no built-in plugin.
    /// </summary>
    public static class PluginRegistry
    {
    }
}
