// Stand-in for the raw-file and instrument-method reader library (outside this program); see README.md.
namespace BrimerelFisher.CommonCore.Data.Business
{
    /// <summary>
    /// Kind of device that recorded data in a raw file. Other covers devices that are not detectors.
    /// </summary>
    public enum Device
    {
        MS,
        MSAnalog,
        Analog,
        UV,
        Pda,
        Other
    }
}
