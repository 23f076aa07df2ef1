using System;
using System.Collections.Generic;
using System.Linq;
using System.Configuration;
using System.IO;
using System.Reflection;
using Brimerel.Agent.InstrumentConfigReporter.Dal.AppConfig;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Agent.InstrumentConfigReporter.Tests
{
    /// <summary>
    /// Gives a test its own working folder, settings folder, app settings and registry keys, and
    /// puts them back afterwards. The module keeps its configuration in static state, so tests run
    /// one at a time.
    /// </summary>
    public class TestEnvironment : IDisposable
    {
        private static readonly string[] RegistryRoots = { @"SOFTWARE\Wow6432Node", @"SYSTEM\CurrentControlSet\Services" };
        private readonly string _previousDirectory = Environment.CurrentDirectory;

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "icr-test-" + Guid.NewGuid().ToString("N"));

        public TestEnvironment(string sysadexEnvironment = "STAGE", string platform = "DEVICECONNECT")
        {
            Directory.CreateDirectory(Folder);
            Environment.CurrentDirectory = Folder;
            SetAppSettings(("SettingsPath", Path.Combine(Folder, "Settings")), ("SysadexEnvironment", sysadexEnvironment), ("SysadexDevicePlatform", platform));
            AgentConfigurationManager.LoadConfigurationSettings();
        }

        /// <summary>Writes app settings into the test assembly's config file and reloads them.</summary>
        public static void SetAppSettings(params (string Key, string Value)[] settings)
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            foreach (var (key, value) in settings)
            {
                config.AppSettings.Settings[key].Value = value;
            }
            config.Save(ConfigurationSaveMode.Full);
            ConfigurationManager.RefreshSection("appSettings");
            // Mono's RefreshSection keeps the loaded configuration: drop it so the file is read again.
            var configSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
            configSystem?.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(configSystem, null);
        }

        /// <summary>Gives the cloud stand-in the answers of its data file.</summary>
        public void WriteCloudData(string json)
        {
            File.WriteAllText(Path.Combine(Folder, "cloud-data.json"), json);
        }

        /// <summary>The calls the cloud stand-in recorded, oldest first.</summary>
        public List<JObject> CloudCalls(string call)
        {
            var file = Path.Combine(Folder, "cloud-record.jsonl");
            return (File.Exists(file) ? File.ReadAllLines(file) : new string[0])
                .Select(JObject.Parse).Where(line => (string)line["Call"] == call).ToList();
        }

        /// <summary>The text the module logged so far.</summary>
        public string Log => File.ReadAllText(Path.Combine(Folder, "Settings", "agent.log"));

        public RegistryKey CreateKey(string path)
        {
            return Registry.LocalMachine.CreateSubKey(path);
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = _previousDirectory;
            foreach (var root in RegistryRoots)
            {
                Registry.LocalMachine.DeleteSubKeyTree(root, false);
            }
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
