namespace Brimerel.Agent.Service.Model.Util
{
    /// <summary>Agent-wide state flags.</summary>
    public static class IAConstants
    {
        /// <summary>Set while the agent updates itself; cloud status reporting is skipped meanwhile.</summary>
        public static bool IsAgentUpdateInProgress { get; set; }
    }
}
