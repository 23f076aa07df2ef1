// Stand-in for the cloud platform's shared model library (Brimerel.ICSCommon); see README.md.
namespace Brimerel.ICSCommon.Model.Security
{
    /// <summary>The instrument's credentials: its device id, the registering user and the master token.</summary>
    public class AdaptUserNameInstrumentToken
    {
        public string DeviceId { get; set; }
        public string UserPrincipalId { get; set; }
        public string Username { get; set; }
        public string MasterToken { get; set; }
    }
}
