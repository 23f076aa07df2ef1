// Stand-in for the Foundation acquisition service client library (outside this program); see README.md.
namespace BrimerelFisher.Foundation.Configuration
{
    /// <summary>
    /// Kind of a device of the instrument. The agent stores the name (ToString) as the instrument
    /// type and compares it with "MS" and "LC".
    /// </summary>
    public enum DeviceType
    {
        MS,
        LC,
        Detector,
        AutoSampler,
        GasChromatograph
    }
}
