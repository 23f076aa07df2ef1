/*
 * Holds one instrument's cloud registration: its device id, master token, certificate and keys,
 * and who registered it.
 */
namespace Brimerel.Agent.Service.Model.SqliteModel
{
    /// <summary>The instrument's registration with the cloud, a row of InstrumentRegistration2 or 3.</summary>
    public class LocalInstrumentRegistration
    {
        public string DeviceId { get; set; }
        /// <summary>
        /// MasterToken and PrivKey each have an Unencrypted twin. The class does no conversion
        /// between the pairs, so callers must keep them in step.
        /// </summary>
        public string MasterToken { get; set; }
        public string MasterTokenUnencrypted { get; set; }
        public string Cert { get; set; }
        public string PubKey { get; set; }
        public string PrivKey { get; set; }
        public string PrivKeyUnencrypted { get; set; }
        public string RegisteredByUserName { get; set; }
        public string RegisteredByPrincipalId { get; set; }
        public string InstrumentName { get; set; }
    }
}
