// Stand-in for the cloud platform's shared model library (Brimerel.ICSCommon); see README.md.
using System;
using System.Configuration;

namespace Brimerel.ICSCommon.ApiClient
{
    /// <summary>
    /// Links into the cloud for the environment named by the app setting SysadexEnvironment. The
    /// cloud is a stand-in, so the links only name the environment: local ones point at 127.0.0.1,
    /// the others at a placeholder host of that environment.
    /// </summary>
    public sealed class AdaptLinkHelper
    {
        public static AdaptLinkHelper Instance { get; } = new AdaptLinkHelper();

        private AdaptLinkHelper()
        {
        }

        public string IroncladGatewayApiUrl()
        {
            return CloudBaseUrl() + "/gw/api/";
        }

        /// <summary>The web page that shows the status of a device.</summary>
        public string DeviceStatusUrl(string deviceId)
        {
            return CloudBaseUrl() + "/devices/" + Uri.EscapeDataString(deviceId ?? "") + "/status";
        }

        private static string CloudBaseUrl()
        {
            SysadexEnvironmentType environment;
            var setting = ConfigurationManager.AppSettings["SysadexEnvironment"];
            if (!Enum.TryParse(setting, out environment))
            {
                environment = SysadexEnvironmentType.LOCAL;
            }

            if (environment == SysadexEnvironmentType.LOCAL || environment == SysadexEnvironmentType.LocalDevelopment)
            {
                return "http://127.0.0.1";
            }
            return "https://" + environment.ToString().ToLowerInvariant() + ".cloud.invalid";
        }
    }
}
