// Stand-in for the raw-file and instrument-method reader library (outside this program); see README.md.
using BrimerelFisher.CommonCore.Data.FilterEnums;

namespace BrimerelFisher.CommonCore.Data.Interfaces
{
    public interface IScanFilter
    {
        MSOrderType MSOrder { get; }
        ScanModeType ScanMode { get; }
    }
}
