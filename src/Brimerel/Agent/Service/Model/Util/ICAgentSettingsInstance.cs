using Brimerel.Agent.Service.Model.SqliteModel;

namespace Brimerel.Agent.Service.Model.Util
{
    /// <summary>
    /// The agent's settings as the code reads them statically. The registration and the active user are
    /// those of IcAgentSettings.Instance, so both names see one state.
    /// </summary>
    public static class ICAgentSettingsInstance
    {
        public static bool IsFoundationInstalled { get; set; }

        public static bool IsChromeleonInstalled { get; set; }

        public static bool IsTngInstalled { get; set; }

        /// <summary>Replaced with the stored settings when the agent loads them.</summary>
        public static ICAgentInstSettings InstSettings { get; set; } = new ICAgentInstSettings();

        /// <summary>The active user's settings; replaced when the active user changes.</summary>
        public static ICAgentUserSettings UserSettings { get; set; } = ICAgentUserSettings.Default();

        public static LocalInstrumentRegistration Token
        {
            get => IcAgentSettings.Instance.Token;
            set => IcAgentSettings.Instance.Token = value;
        }

        public static string ActiveSysadexUsername
        {
            get => IcAgentSettings.Instance.ActiveSysadexUsername;
            set => IcAgentSettings.Instance.ActiveSysadexUsername = value;
        }

        public static string ActiveTfcUsername
        {
            get => IcAgentSettings.Instance.ActiveSysadexUsername;
            set => IcAgentSettings.Instance.ActiveSysadexUsername = value;
        }

        public static string ActiveTfcPrincipalId
        {
            get => IcAgentSettings.Instance.ActiveSysadexPrincipalId;
            set => IcAgentSettings.Instance.ActiveSysadexPrincipalId = value;
        }

        /// <summary>True once the instrument is registered (a registration row is loaded).</summary>
        public static bool HasToken()
        {
            return Token != null;
        }
    }
}
