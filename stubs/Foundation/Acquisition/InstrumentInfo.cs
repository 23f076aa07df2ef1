// Stand-in for the Foundation acquisition service client library (outside this program); see README.md.
namespace BrimerelFisher.Foundation.Acquisition
{
    /// <summary>Information about an instrument of the acquisition service.</summary>
    public class InstrumentInfo
    {
        public string Name { get; set; }
    }
}
