using System.Collections.Generic;
using System.IO;
using Brimerel.Agent.PluginInterface;
using Brimerel.Agent.PluginInterface.Model;

namespace Vendor.Detector
{
    /// <summary>
    /// An instrument vendor's plugin, built as a vendor builds one against the agent's plugin
    /// interface: the test build compiles it into Plugins/Vendor/Vendor.Detector.plugin.dll next to
    /// the module. It reads the system information of the vendor's UV detector, once started; its
    /// startup fails while a file VendorDetector.offline is in the working directory.
    /// </summary>
    [IInstrumentPlugin("VendorDetector")]
    public class VendorDetectorPlugin : IInstrumentPlugin
    {
        public List<PluginInstrument> PluginBaseName { get; } = new List<PluginInstrument>
        {
            new PluginInstrument { FoundationInstrumentName = "Vendor UV Detector", DisplayName = "Vendor UV" }
        };

        public bool IsInstalled => true;

        public bool IsStarted { get; set; }

        private bool _connected;

        public void Startup(PluginServices pluginServices)
        {
            if (File.Exists("VendorDetector.offline"))
            {
                throw new IOException("Vendor UV detector is offline");
            }
            _connected = true;
            pluginServices.ProgressNotifier.RaiseNotify("VendorDetector", "started for " + pluginServices.FoundationInstrumentName);
        }

        public InstrumentSystemInfo RequestInstrumentSystemInfo(string foundationInstrumentName)
        {
            if (!_connected)
            {
                return null;
            }
            return new InstrumentSystemInfo
            {
                SerialNumber = "VUV-1001",
                FirmwareVersion = "2.4.1",
                DriverVersion = "1.0",
                ModelId = "VUV3000",
                ModelName = "Vendor UV 3000",
                Type = "Detector",
                Description = "Vendor UV 3000 Detector"
            };
        }

        public InstrumentServiceBundleData GetDataForServiceBundle()
        {
            return null;
        }

        public void Shutdown()
        {
        }
    }
}
