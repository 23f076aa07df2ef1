// Stand-in for the raw-file and instrument-method reader library (outside this program); see README.md.
namespace BrimerelFisher.CommonCore.Data.Business
{
    public enum SampleType
    {
        Unknown,
        Blank,
        QC,
        Standard
    }
}
