/*
 * Carries the values a plugin reads from one instrument as plain strings; any property the plugin
 * does not set stays null.
 */
namespace Brimerel.Agent.PluginInterface
{
    /// <summary>What a plugin reads from an instrument.</summary>
    public class InstrumentSystemInfo
    {
        public string FirmwareVersion { get; set; }
        public string DriverVersion { get; set; }
        public string SerialNumber { get; set; }
        public string ModelId { get; set; }
        public string ModelName { get; set; }
        public string Type { get; set; }
        public string Description { get; set; }
        public string Module { get; set; }
    }
}
