using System.Configuration;
using System.IO;

namespace Brimerel.Agent.Service.Model.Util
{
    /// <summary>Folders of the agent; the settings folder comes from the app setting SettingsPath.</summary>
    public static class ICAgentPaths
    {
        public static string SettingsPath()
        {
            return Path.GetFullPath(ConfigurationManager.AppSettings["SettingsPath"] ?? "Settings");
        }

        public static string CloudPluginPath()
        {
            return Path.Combine(SettingsPath(), "CloudPlugins");
        }
    }
}
