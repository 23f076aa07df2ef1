using System;

namespace Brimerel.Agent.PluginInterface
{
    /// <summary>Marks an IInstrumentPlugin class with the names it is registered under.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class IInstrumentPluginAttribute : Attribute
    {
        public IInstrumentPluginAttribute(params string[] pluginName)
        {
            PluginName = pluginName;
        }

        public string[] PluginName { get; }
    }
}
