/*
 * Carries one poll's outcome from ReadChroDataHelper: run header timing, the last scan, the
 * acquisition state, any new TIC points, or a warning.
 */
using Brimerel.ICSCommon.Model.Inst;

namespace Agent.InstrumentConfigReporter.Acquisition
{
    public class RawFileChroDataReadResult
    {
        public double StartTime { get; set; }

        public double ExpectedRunTime { get; set; }

        public int LastSpectrumScan { get; set; }


        public bool RawFileIsAcquiring { get; set; }

        public ChromatogramData ChromatogramData { get; set; }


        public string RawFileName { get; set; }

        public string WarningMessage { get; set; }
    }
}
