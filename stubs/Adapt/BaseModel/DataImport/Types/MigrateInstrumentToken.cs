// Stand-in for the Adapt platform's shared model library (Brimerel.Adapt); see README.md.
namespace Brimerel.Adapt.BaseModel.DataImport.Types
{
    /// <summary>A legacy (icon) instrument token to exchange for an Adapt master token.</summary>
    public class MigrateInstrumentToken
    {
        public string DeviceId { get; set; }
        public string IconToken { get; set; }
        public string Username { get; set; }
        public string UserPrincipalId { get; set; }
    }
}
