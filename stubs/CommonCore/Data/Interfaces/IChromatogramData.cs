// Stand-in for the raw-file and instrument-method reader library (outside this program); see README.md.
namespace BrimerelFisher.CommonCore.Data.Interfaces
{
    /// <summary>
    /// One entry per requested trace: retention times (minutes) and intensities of the scans.
    /// </summary>
    public interface IChromatogramData
    {
        double[][] PositionsArray { get; }
        double[][] IntensitiesArray { get; }
    }
}
