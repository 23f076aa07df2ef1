// Stand-in for the raw-file and instrument-method reader library (outside this program); see README.md.
using BrimerelFisher.CommonCore.Data.Business;

namespace BrimerelFisher.CommonCore.Data.Interfaces
{
    public interface IChromatogramSettings
    {
        TraceType Trace { get; }
    }
}
