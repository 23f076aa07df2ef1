/*
 * Hands out named plugin instances from Autofac, limited to the names listed in
 * PluginModule.InstrumentPlugins.
 */
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Brimerel.Agent.PluginInterface;

namespace Agent.InstrumentConfigReporter.PluginLogic {
	/// <summary>
	/// Factory to hand out plugin instances based on the plugin name.
	/// </summary>
	internal class PluginFactory {
		private IComponentContext _context;
		private readonly IList<string> _availablePlugins = PluginModule.InstrumentPlugins;

		public PluginFactory(IComponentContext context) {
			_context = context;
		}

		public IInstrumentPlugin GetPlugin(string pluginName) {
			// Unknown names return null instead of letting ResolveNamed throw; the check uses
			// case-sensitive string equality.
			if (_availablePlugins.Contains(pluginName)) {
				return _context.ResolveNamed<IInstrumentPlugin>(pluginName);
			}

			return null;
		}

		public IList<string> GetAvailablePlugins() => _availablePlugins;
	}
}
