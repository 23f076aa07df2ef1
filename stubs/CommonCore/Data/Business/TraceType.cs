// Stand-in for the raw-file and instrument-method reader library (outside this program); see README.md.
namespace BrimerelFisher.CommonCore.Data.Business
{
    /// <summary>
    /// TIC: the total ion current of each scan.
    /// </summary>
    public enum TraceType
    {
        TIC
    }
}
