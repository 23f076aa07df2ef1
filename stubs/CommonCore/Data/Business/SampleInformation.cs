// Stand-in for the raw-file and instrument-method reader library (outside this program); see README.md.
namespace BrimerelFisher.CommonCore.Data.Business
{
    /// <summary>
    /// UserText holds the values of the raw file's user labels, by the same index.
    /// </summary>
    public class SampleInformation
    {
        public SampleType SampleType { get; set; }

        public string InstrumentMethodFile { get; set; }

        public string[] UserText { get; set; } = new string[0];
    }
}
