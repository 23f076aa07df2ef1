// Stand-in for the raw-file and instrument-method reader library (outside this program); see README.md.
using BrimerelFisher.CommonCore.Data.Interfaces;

namespace BrimerelFisher.CommonCore.Data.Business
{
    public class ChromatogramTraceSettings : IChromatogramSettings
    {
        public TraceType Trace { get; set; }
    }
}
