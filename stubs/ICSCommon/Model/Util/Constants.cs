// Stand-in for the cloud platform's shared model library (Brimerel.ICSCommon); see README.md.
namespace Brimerel.ICSCommon.Model.Util
{
    public static class Constants
    {
        /// <summary>InstrumentType of a mass spectrometer.</summary>
        public const string InstTypeMassSpec = "MS";
    }
}
