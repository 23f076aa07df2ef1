/*
 * Holds a load's result: ChromeleonInstrument names an instrument and lists its ChromeleonModule
 * entries, each with identifying fields copied from a declaration.
 */
using System.Collections.Generic;

namespace Agent.InstrumentConfigReporter.Chromeleon_SII
{
    public class ChromeleonInstrument
    {
        public ChromeleonInstrument(string name)
        {
            InstrumentName = name;
            // Starts empty so modules can be added straight after construction.
            Modules = new List<ChromeleonModule>();
        }

        public string InstrumentName { get; set; }
        public List<ChromeleonModule> Modules { get; set; }
    }

    public class ChromeleonModule
    {

        public ChromeleonModule(string name)
        {
            ModuleName = name;
        }

        public string ModuleName { get; set; }
        public string ModelNo { get; set; }

        public string MaterialId { get; set; }
        public string SerialNo { get; set; }

        public string FirmwareVersion { get; set; }
        public string DriverVersion { get; set; }
    }

}
