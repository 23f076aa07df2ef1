namespace Brimerel.Agent.Service.Model.Util
{
    /// <summary>Platform switches, set from app settings by AgentConfigurationManager.</summary>
    public static class FeatureToggle
    {
        public static SysadexInstrumentPlatform SysadexPlatform { get; set; }

        /// <summary>The registration model follows the platform: Device Connect uses the Brimerel Fisher one.</summary>
        public static TfcInstrumentPlatform TfcPlatform => SysadexPlatform == SysadexInstrumentPlatform.DeviceConnect
            ? TfcInstrumentPlatform.BRIMEREL_FISHER
            : TfcInstrumentPlatform.ICON;
    }

    public enum SysadexInstrumentPlatform
    {
        OperatorControls,
        DeviceConnect,
        Classic
    }

    public enum TfcInstrumentPlatform
    {
        ICON,
        BRIMEREL_FISHER
    }
}
