/*
 * Holds one configured instrument module. A key is built from the instrument type and id, and a
 * module is checked for whether it is stored under the SII instrument id.
 */
using System;
using Agent.InstrumentConfigReporter;

namespace Brimerel.Agent.Service.Model.General
{
    /// <summary>A configured instrument module, a row of InstrumentConfiguration6.</summary>
    public class LocalInstrumentConfiguration
    {
        /// <summary>
        /// The class does not set this itself; FormatKey gives the type:id shape.
        /// </summary>
        public string InstKey { get; set; }
        public int SchemaVersion { get; set; }
        public string Id { get; set; }
        public string InstrumentType { get; set; }
        public string InstrumentTypeDisplay { get; set; }
        public string InstrumentNameDisplay { get; set; }
        public string FirmwareVersion { get; set; }
        public string DriverVersion { get; set; }
        public string SerialNumber { get; set; }
        public string ModelId { get; set; }
        public string ModelName { get; set; }
        public string Type { get; set; }
        public string Description { get; set; }
        public string SIIModule { get; set; }
        public string ConfiguredInstrument { get; set; }
        public string ProductFamily { get; set; }
        public string MaterialId { get; set; }
        /// <summary>
        /// This is a non-nullable DateTime, so an unset value reads as DateTime.MinValue, not as
        /// missing.
        /// </summary>
        public DateTime WarrantyExpirationDate { get; set; }
        public string ServiceProvider { get; set; }
        public bool SerialNumberFound { get; set; }
        public bool IsEditable { get; set; }

        /// <summary>
        /// For example, ("GC", "42") gives "GC:42". Null parts become empty text, so (null, "42")
        /// gives ":42".
        /// </summary>
        public static string FormatKey(string instrumentType, string id)
        {
            return $"{instrumentType}:{id}";
        }

        /// <summary>True for the modules of the SII configuration, stored under the SII instrument id.</summary>
        public bool IsLatestSiiConfigured()
        {
            // String == is ordinal and case-sensitive, so an id that differs only in casing is not
            // treated as SII.
            return Id == InstConfigConstants.InstrumentSiiId;
        }
    }
}
