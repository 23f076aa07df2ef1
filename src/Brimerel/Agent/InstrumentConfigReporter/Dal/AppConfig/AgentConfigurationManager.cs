using System;
using Brimerel.Agent.Service.Model.DeviceConnect;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.ApiClient;

using System.Configuration;

namespace Brimerel.Agent.InstrumentConfigReporter.Dal.AppConfig
{
    /// <summary>
    /// Provides a static configuration manager for the Agent Service - Warning: this class references
    /// System.Configuration which introduces phone constructs into UAP - so it has been
    /// encapsulated into the Service assembly
    /// </summary>
    public static class AgentConfigurationManager
    {
        /// <summary>
        /// Load config settings
        /// </summary>
        public static void LoadConfigurationSettings(SysadexEnvironmentType? sysadexEnvironment = null)
        {

            // An explicit environment argument skips the app setting lookup entirely.
            if (sysadexEnvironment == null)
            {
                var environmentString = ConfigurationManager.AppSettings["SysadexEnvironment"];
                if(environmentString == null)
                {
                    throw new Exception("AppSetting 'SysadexEnvironment' not found");
                }
                // Enum.Parse is case-sensitive here and throws for values that are not names of
                // SysadexEnvironmentType.
                sysadexEnvironment = (SysadexEnvironmentType)Enum.Parse(typeof(SysadexEnvironmentType), environmentString);
            }

            // Set first, because GetDbFileName reads this to choose the database file.
            AgentServiceConfiguration.SysadexEnvironment = (SysadexEnvironmentType)sysadexEnvironment;

            var deviceConectClient = ConfigurationManager.AppSettings["DeviceConnectClient"];
            // A missing or blank setting, or any value other than DEEPLASER in any letter case,
            // selects Sysadex.
            if (string.IsNullOrWhiteSpace(deviceConectClient))
            {
                AgentServiceConfiguration.DeviceConnectClientType = DeviceConnectClientTypes.Sysadex;
            }
            else if (deviceConectClient.ToUpper() == "DEEPLASER")
            {
                AgentServiceConfiguration.DeviceConnectClientType = DeviceConnectClientTypes.DeepLaser;
            }
            else
            {
                AgentServiceConfiguration.DeviceConnectClientType = DeviceConnectClientTypes.Sysadex;
            }

            // The match is exact and case-sensitive; anything else, including a missing key, gives
            // OperatorControls.
            FeatureToggle.SysadexPlatform = ConfigurationManager.AppSettings["SysadexDevicePlatform"] == "DEVICECONNECT"
                ? SysadexInstrumentPlatform.DeviceConnect
                : SysadexInstrumentPlatform.OperatorControls;

            // Stored as the raw string, and null when the key is absent.
            AgentServiceConfiguration.EnvironmentType = ConfigurationManager.AppSettings["SysadexEnvironmentNumberType"];
        }

    }
}
