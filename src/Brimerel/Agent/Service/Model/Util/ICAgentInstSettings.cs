namespace Brimerel.Agent.Service.Model.Util
{
    /// <summary>The instrument settings, stored as JSON in the InstSettings table by LocalInstSettingsDal.</summary>
    public class ICAgentInstSettings
    {
        public bool RealTimeChroIsEnabled { get; set; }

        public bool AutoUpgradeIsEnabled { get; set; }

        public bool RestrictRequestSupportToAdmin { get; set; }

        public bool AnonymousSampleMode { get; set; }

        public bool IsAlmanacEnabled { get; set; }
    }
}
