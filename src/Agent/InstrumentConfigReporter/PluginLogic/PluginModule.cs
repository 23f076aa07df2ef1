/*
 * Registers the instrument plugin infrastructure with Autofac. PluginFactory and PluginLoader are
 * single instances, and every IInstrumentPlugin type that carries an IInstrumentPluginAttribute is
 * registered once under each name in that attribute. Types are taken first from the assembly
 * holding PluginRegistry, then from each *.plugin.dll one folder below a Plugins folder beside the
 * executing assembly. Each registered name is also added to the static InstrumentPlugins list.
 * PluginLoader is auto-activated, so its Initialize runs when the container is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autofac;
using Brimerel.Agent.InstrumentPlugin.Util;
using Brimerel.Agent.PluginInterface;

namespace Agent.InstrumentConfigReporter.PluginLogic
{
    /// <summary>
    /// Autofac registration module for instrument communicaton plugin 
    /// </summary>
    class PluginModule : Autofac.Module
    {
        /// <summary>
        /// Provloaded plugins names mainly for testing
        /// </summary>
        private static IList<string> _instrumentPlugins;
        /// <summary>
        /// Provloaded plugins names mainly for testing
        /// </summary>
        public static IList<string> InstrumentPlugins
        {
            get { return _instrumentPlugins; }
        }

        /// <summary>
        ///  This function sets up the plug-ins and the things needed to load them.
        /// </summary>
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            //PluginFactory
            builder.RegisterType<PluginFactory>().AsSelf().SingleInstance();

            //PluginLoader to manage loaded plugins
            builder.RegisterType<PluginLoader>().AsSelf().SingleInstance().AutoActivate().OnActivating(
                ev =>
                {
                    // Passing the instance to itself sets the static PluginLoader.Instance before
                    // the plugins are created and the notification handler is attached.
                    ev.Instance.Initialize(ev.Instance);
                });

            // The list is static and created only once, so loading this module a second time
            // appends the same names again.
            if (_instrumentPlugins == null) _instrumentPlugins = new List<string>();

            //Register Plugin Dynamic Loaded Directly Referenced Plugins   
            RegisterPlugins(builder, Assembly.GetAssembly(typeof(PluginRegistry)));
            
            //Load plugin .dlls from the Plugins Directory
            LoadPlugins(builder);           

        }

        private static void LoadPlugins(ContainerBuilder builder)
        {
            // The folder is resolved next to the executing assembly, not the working directory.
            var pluginFolder = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Plugins");
            if (Directory.Exists(pluginFolder))
            {
                // Only the direct subfolders of Plugins are searched, so DLLs placed directly in
                // Plugins or nested deeper are never loaded.
                var pluginFolders = Directory.GetDirectories(pluginFolder);
                foreach (var folder in pluginFolders)
                {
                    var libFiles = Directory.GetFiles(folder, "*.plugin.dll");

                    foreach (var file in libFiles)
                    {
                        Assembly assembly = Assembly.LoadFile(file);
                        RegisterPlugins(builder, assembly);
                    }
                }
            }
        }

        private static void RegisterPlugins(ContainerBuilder builder, Assembly assembly)
        {
            foreach (var pluginBaseType in assembly.GetTypes().Where(t => typeof(IInstrumentPlugin).IsAssignableFrom(t)))
            {
                // The match is on the exact attribute type, so subclasses of the attribute are
                // ignored, and plugin types without it are skipped.
                IInstrumentPluginAttribute pluginBaseAttribute = Attribute.GetCustomAttributes(pluginBaseType).FirstOrDefault(a => a.GetType() == typeof(IInstrumentPluginAttribute)) as IInstrumentPluginAttribute;
                if (pluginBaseAttribute != null)
                {
                    foreach (string pluginName in pluginBaseAttribute.PluginName)
                    {
                        // If two assemblies register the same name, Autofac resolves the name to
                        // the last registration.
                        builder.RegisterType(pluginBaseType).Named<IInstrumentPlugin>(pluginName);
                        _instrumentPlugins.Add(pluginName);
                    }
                }
            }
        }

    }
}
