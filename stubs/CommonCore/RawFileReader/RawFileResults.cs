// Stand-in for the raw-file and instrument-method reader library (outside this program); see README.md.
using BrimerelFisher.CommonCore.Data.FilterEnums;
using BrimerelFisher.CommonCore.Data.Interfaces;

namespace BrimerelFisher.CommonCore.RawFileReader
{
    internal class RunHeader : IRunHeader
    {
        public int LastSpectrum { get; set; }
        public double StartTime { get; set; }
        public double EndTime { get; set; }
        public double ExpectedRunTime { get; set; }
    }

    internal class ScanFilter : IScanFilter
    {
        public MSOrderType MSOrder { get; set; }
        public ScanModeType ScanMode { get; set; }
    }

    internal class ScanEventsInfo : IScanEvents
    {
        public int ScanEvents { get; set; }
    }

    internal class ChromatogramResult : IChromatogramData
    {
        public double[][] PositionsArray { get; set; }
        public double[][] IntensitiesArray { get; set; }
    }
}
