// Stand-in for the raw-file and instrument-method reader library (outside this program); see README.md.
namespace BrimerelFisher.CommonCore.Data.FilterEnums
{
    /// <summary>
    /// MS order of a scan: Ms is a plain (MS1) scan.
    /// </summary>
    public enum MSOrderType
    {
        Ms = 1,
        Ms2 = 2
    }

    public enum ScanModeType
    {
        Full,
        Sim
    }
}
