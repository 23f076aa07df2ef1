// Stand-in for the raw-file and instrument-method reader library (outside this program); see README.md.
namespace BrimerelFisher.CommonCore.Data.Interfaces
{
    /// <summary>
    /// LastSpectrum is the number of the last scan (scans are numbered from 1, 0 when there are none);
    /// StartTime and EndTime are the first and last scan times in minutes.
    /// </summary>
    public interface IRunHeader
    {
        int LastSpectrum { get; }
        double StartTime { get; }
        double EndTime { get; }
        double ExpectedRunTime { get; }
    }
}
