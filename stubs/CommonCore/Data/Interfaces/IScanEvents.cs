// Stand-in for the raw-file and instrument-method reader library (outside this program); see README.md.
namespace BrimerelFisher.CommonCore.Data.Interfaces
{
    public interface IScanEvents
    {
        /// <summary>Number of distinct scan events (MS order and scan mode) the scans use.</summary>
        int ScanEvents { get; }
    }
}
