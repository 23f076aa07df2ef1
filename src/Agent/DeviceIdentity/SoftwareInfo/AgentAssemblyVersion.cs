using System.Reflection;

namespace Agent.DeviceIdentity.SoftwareInfo
{
    /// <summary>The version of the running agent.</summary>
    public static class AgentAssemblyVersion
    {
        /// <summary>The executing (agent) assembly's version, e.g. "1.0.0.0".</summary>
        public static string CurrentAppVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
    }
}
