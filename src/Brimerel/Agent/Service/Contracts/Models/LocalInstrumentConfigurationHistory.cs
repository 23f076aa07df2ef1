using System;

namespace Brimerel.Agent.Service.Contracts.Models
{
    /// <summary>What was last known of an instrument, a row of InstrumentConfigurationHistory1 keyed by serial number and display name.</summary>
    public class LocalInstrumentConfigurationHistory
    {
        public string SerialNumber { get; set; }
        public string InstrumentNameDisplay { get; set; }
        public string ProductFamily { get; set; }
        public string MaterialId { get; set; }
        public DateTime WarrantyExpirationDate { get; set; }
        public string ServiceProvider { get; set; }
        public bool SerialNumberFound { get; set; }
        public bool IsEditable { get; set; }
    }
}
