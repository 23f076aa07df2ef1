using System;
using System.Collections.Generic;
using System.Linq;
using System.Configuration;
using System.Diagnostics;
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

        /// <summary>
        /// The Foundation stand-in's state file. The acquisition client is one per process, so the
        /// file is too: it outlives each test, and a test that runs Foundation leaves it idle.
        /// </summary>
        public static readonly string FoundationStateFile = Path.Combine(Path.GetTempPath(), $"icr-foundation-state-{Process.GetCurrentProcess().Id}.json");

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "icr-test-" + Guid.NewGuid().ToString("N"));

        public TestEnvironment(string sysadexEnvironment = "STAGE", string platform = "DEVICECONNECT")
        {
            Directory.CreateDirectory(Folder);
            Environment.CurrentDirectory = Folder;
            SetAppSettings(("SettingsPath", Path.Combine(Folder, "Settings")), ("SysadexEnvironment", sysadexEnvironment), ("SysadexDevicePlatform", platform),
                ("FoundationStateFile", FoundationStateFile));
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

        /// <summary>
        /// The calls the cloud stand-in recorded, oldest first. Read with the file shared for writing,
        /// so a read never makes a record of the running module fail; a line still being written is
        /// left for the next read.
        /// </summary>
        public List<JObject> CloudCalls(string call)
        {
            var file = Path.Combine(Folder, "cloud-record.jsonl");
            if (!File.Exists(file))
            {
                return new List<JObject>();
            }
            using (var record = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(record))
            {
                var lines = reader.ReadToEnd().Split('\n');
                return lines.Take(lines.Length - 1).Select(JObject.Parse).Where(line => (string)line["Call"] == call).ToList();
            }
        }

        /// <summary>
        /// The text the module logged so far. Read with the file shared for writing, so a read never
        /// makes a log write of the running module fail.
        /// </summary>
        public string Log
        {
            get
            {
                using (var log = new FileStream(Path.Combine(Folder, "Settings", "agent.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(log))
                {
                    return reader.ReadToEnd();
                }
            }
        }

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
