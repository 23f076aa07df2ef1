using Brimerel.Agent.Service.Model.SqliteModel;

namespace Brimerel.Agent.Service.Model.Util
{
    /// <summary>
    /// The one store of the instrument registration and the active user; ICAgentSettingsInstance reads
    /// and writes the same values (ActiveTfc* there are ActiveSysadex* here).
    /// </summary>
    public class IcAgentSettings
    {
        public static IcAgentSettings Instance { get; } = new IcAgentSettings();

        private IcAgentSettings()
        {
        }

        /// <summary>The instrument registration; null while the instrument is not registered.</summary>
        public LocalInstrumentRegistration Token { get; set; }

        /// <summary>Empty while no user is active.</summary>
        public string ActiveSysadexUsername { get; set; } = string.Empty;

        public string ActiveSysadexPrincipalId { get; set; }
    }
}
