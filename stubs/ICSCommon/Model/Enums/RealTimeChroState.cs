// Stand-in for the cloud platform's shared model library (Brimerel.ICSCommon); see README.md.
namespace Brimerel.ICSCommon.Model.Enums
{
    /// <summary>What the real-time chromatogram of a status update shows.</summary>
    public enum RealTimeChroState
    {
        Off = 0,
        NoRun = 1,
        PostRun = 2,
        Acquiring = 3,
        UnSupportedModel = 4,
        UnSupportedXcaliburVersion = 5
    }
}
