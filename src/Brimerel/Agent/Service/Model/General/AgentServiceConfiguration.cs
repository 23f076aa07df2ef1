/*
 * Process-wide static configuration. Every reader shares one set of values, so a change made by
 * one caller is seen by all.
 */
using Brimerel.Agent.Service.Model.DeviceConnect;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.ApiClient;

namespace Brimerel.Agent.Service.Model.General
{
    /// <summary>The agent's configuration, loaded from app settings by AgentConfigurationManager.</summary>
    public static class AgentServiceConfiguration
    {
        public static SysadexEnvironmentType SysadexEnvironment { get; set; }

        /// <summary>The environment family of <see cref="SysadexEnvironment"/>.</summary>
        public static TfcEnvironment TfcEnvironment
        {
            get
            {
                // Maps each environment to its family. For example, DEV3 gives Dev, and
                // LocalDevelopment gives Local. Every other value, including any added later,
                // falls to official, so this property never returns BCIDev.
                switch (SysadexEnvironment)
                {
                    case SysadexEnvironmentType.LOCAL:
                    case SysadexEnvironmentType.LocalDevelopment:
                        return TfcEnvironment.Local;
                    case SysadexEnvironmentType.DEV:
                    case SysadexEnvironmentType.DEV3:
                    case SysadexEnvironmentType.DEV4:
                        return TfcEnvironment.Dev;
                    default:
                        return TfcEnvironment.official;
                }
            }
        }

        /// <summary>
        /// When unset, the value is default(DeviceConnectClientTypes), which is Sysadex.
        /// </summary>
        public static DeviceConnectClientTypes DeviceConnectClientType { get; set; }

        public static string EnvironmentType { get; set; }
    }
}
