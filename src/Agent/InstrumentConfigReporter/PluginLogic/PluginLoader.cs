using System;
using System.Collections.Generic;
using System.Linq;
using Agent.InstrumentConfigReporter.FoundationManager;
using Brimerel.Agent.PluginInterface;
using Brimerel.Agent.PluginInterface.Model;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.Util;

namespace Agent.InstrumentConfigReporter.PluginLogic
{
    /// <summary>
    /// Loads the instrument Plugins, serves them up when the method for the instrument is called.
    /// </summary>
    class PluginLoader : IDisposable
    {
        /// <summary>
        /// Null until Initialize runs; the container sets it on activation.
        /// </summary>
        public static PluginLoader Instance => _pluginLoader;

        private static PluginLoader _pluginLoader;
        private readonly List<IInstrumentPlugin> _plugins = new List<IInstrumentPlugin>();
        private readonly PluginFactory _pluginFactory;

        public PluginLoader(PluginFactory factory)
        {
            _pluginFactory = factory;
        }

        /// <summary>
        /// Stores the given instance as the static singleton, then creates one plugin per available
        /// plugin name.
        /// </summary>
        internal void Initialize(PluginLoader pluginLoader)
        {
            _pluginLoader = pluginLoader;
            var pluginBases = _pluginFactory.GetAvailablePlugins();
            foreach (var pluginBase in pluginBases)
            {
                _plugins.Add(_pluginFactory.GetPlugin(pluginBase));
            }
            
            // Subscribes the singleton's handler to plugin notifications; the handler does
            // nothing.
            PluginProgressNotifier.Instance.NotifyEvent += _pluginLoader.Instance_NotifyEvent;
        }

        public Tuple<InstrumentSystemInfo, string> RequestInstrumentSystemInfo(string foundationInstrumentName, string instrumentType)
        {
            InstrumentSystemInfo instrumentSystemInfo = null;
            string apiLogMessage = null;

            // The first plugin that lists this foundation instrument name is used; later matches
            // are ignored.
            var targetPlugin = _plugins.FirstOrDefault(m => m.PluginBaseName.Exists(i => i.FoundationInstrumentName == foundationInstrumentName));

            if (targetPlugin != null)
            {
                if (targetPlugin.IsInstalled)
                {
                    // For SciexPlugin, after SpectrobusIJCOMServer is stopped/started by Sciex API call, the WMI connection is closed. Re-initialize instrument communications per user
                    if (!targetPlugin.IsStarted || foundationInstrumentName.ToLower() == InstrumentRegistryNames.SII.ToLower())
                    {
                        var pluginServices = new PluginServices(foundationInstrumentName, PluginProgressNotifier.Instance, ICAgentPaths.CloudPluginPath());
                        try
                        {
                            targetPlugin.Startup(pluginServices);
                            // Set only when Startup returned, so a failed plugin is started again
                            // on the next request.
                            targetPlugin.IsStarted = true;
                            PluginProgressNotifier.Instance.RaiseNotify(instrumentType, "Instrument plugin started");
                        }
                        catch (Exception ex)
                        {
                            apiLogMessage = "Error during plugin startup: " + ex.Message;
                        }
                    }

                    try
                    {
                        // FirstOrDefault cannot return null here, since the same name matched when
                        // the plugin was chosen.
                        string name = targetPlugin.PluginBaseName.FirstOrDefault(m => m.FoundationInstrumentName == foundationInstrumentName).DisplayName;
                        PluginProgressNotifier.Instance.RaiseNotify(instrumentType, $"targetPlugin for {name} calling");
                        instrumentSystemInfo = targetPlugin.RequestInstrumentSystemInfo(foundationInstrumentName);
                        PluginProgressNotifier.Instance.RaiseNotify(instrumentType, $"Fetched instrument system info");
                    }
                    catch (Exception ex)
                    {
                        apiLogMessage = $"uncaught exception in targetPlugin.RequestInstrumentSystemInfo: {ex}";
                    }

                    // A null result without an earlier message means the plugin has no answer.
                    if (instrumentSystemInfo == null && apiLogMessage == null)
                    {
                        apiLogMessage = $"Plugin method RequestInstrumentMetadata() not implemented for foundation instrument name '{foundationInstrumentName}'";
                    }
                }
                else
                {
                    apiLogMessage = $"Configured Instrument '{foundationInstrumentName}' is not installed or instrument registry key entry is missing";
                }
            }
            else
            {
                apiLogMessage = $"Instrument Plugin not found for foundation instrument name '{foundationInstrumentName}'";
            }
            // Item1 is the info or null, Item2 is the last message set or null when the call
            // succeeded.
            return new Tuple<InstrumentSystemInfo, string>(instrumentSystemInfo, apiLogMessage);
        }

        public void ShutdownPlugins()
        {
            foreach (IInstrumentPlugin plugin in _plugins)
            {
                // A plugin that throws here stops shutdown of the remaining plugins.
                plugin.Shutdown();
            }
        }

        /// <summary>
        /// This is the Notification Event handler that is registered with the PluginProgressNotifier that
        /// multicasts any plugin notifications.  This instance method isn't the one called by the Notifier,
        /// its just used to pass it to the Singleton instance object that is used by the Notifier
        /// </summary>
        /// <param name="item">The plugin notification</param>
        private void Instance_NotifyEvent(PluginNotifyItem item)
        {
            return;
        }

        /// <summary>
        /// Fetch the plugins that are loaded
        /// </summary>
        /// <returns></returns>
        public List<IInstrumentPlugin> GetLoadedPlugins()
        {
            // Returns a copy, so callers cannot change the loader's list.
            return _plugins.ToList();
        }

        public void Dispose()
        {
            this.ShutdownPlugins();
        }

        public List<InstrumentServiceBundleData> GetDataForServiceBundle()
        {
            var data = new List<InstrumentServiceBundleData>();

            // Only started plugins are asked; null results are left out.
            foreach (var plugin in this._plugins.Where(m => m.IsStarted))
            {
                var pluginData = plugin.GetDataForServiceBundle();
                if (pluginData != null)
                {
                    data.Add(pluginData);
                }
            }
            return data;
        }
                
    }
}
