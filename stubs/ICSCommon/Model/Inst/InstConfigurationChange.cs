// Stand-in for the cloud platform's shared model library (Brimerel.ICSCommon); see README.md.
namespace Brimerel.ICSCommon.Model.Inst
{
    /// <summary>A configured instrument that was added, changed or removed.</summary>
    public class InstConfigurationChange
    {
        public InstrumentChangeType ChangeType { get; set; }
        public string Id { get; set; }
        public string Description { get; set; }
        public string InstrumentType { get; set; }
        public string DriverVersion { get; set; }
        public string SerialNumber { get; set; }
    }

    /// <summary>0 means no change.</summary>
    public enum InstrumentChangeType
    {
        None = 0,
        InstrumentConfigurationChanged = 1,
        InstrumentConfigurationChangedAdd = 2,
        InstrumentConfigurationChangedRemoveConfiguration = 3
    }
}
