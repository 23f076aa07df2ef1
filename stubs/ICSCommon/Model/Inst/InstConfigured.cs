// Stand-in for the cloud platform's shared model library (Brimerel.ICSCommon); see README.md.
using System.Collections.Generic;
using System.Linq;
using Brimerel.ICSCommon.Model.Util;

namespace Brimerel.ICSCommon.Model.Inst
{
    /// <summary>One configured instrument (module) as reported to the cloud.</summary>
    public class InstConfigured
    {
        public string Id { get; set; }
        public string Description { get; set; }
        public string InstrumentType { get; set; }
        public string InstrumentTypeDisplay { get; set; }
        public string DriverVersion { get; set; }
        public string FirmwareVersion { get; set; }
        public string SerialNumber { get; set; }

        /// <summary>The first mass spectrometer (InstrumentType "MS") of the list, or null.</summary>
        public static InstConfigured FirstMassSpec(List<InstConfigured> instConfigured)
        {
            return instConfigured?.FirstOrDefault(i => i != null && i.InstrumentType == Constants.InstTypeMassSpec);
        }
    }
}
