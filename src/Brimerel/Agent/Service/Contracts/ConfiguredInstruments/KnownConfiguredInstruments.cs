namespace Brimerel.Agent.Service.Contracts.ConfiguredInstruments
{
    /// <summary>The main instrument (mass spec) of this computer and what is configured around it.</summary>
    public class KnownConfiguredInstruments
    {
        public bool IsFoundationInstalled { get; set; }
        public bool IsTngConfigured { get; set; }
        public bool IsExactiveConfigured { get; set; }
        public bool IsSiiConfigured { get; set; }
        public string InstrumentNameDisplay { get; set; }

        /// <summary>The serial number the instrument reported.</summary>
        public string MSSerialAutoReported { get; set; }

        /// <summary>The serial number the user entered.</summary>
        public string MSSerialManual { get; set; }

        /// <summary>The manual serial number when one is set, else the reported one.</summary>
        public string EffectiveMSSerialNumber =>
            string.IsNullOrWhiteSpace(MSSerialManual) ? MSSerialAutoReported : MSSerialManual;
    }
}
