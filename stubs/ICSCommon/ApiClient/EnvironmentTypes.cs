// Stand-in for the cloud platform's shared model library (Brimerel.ICSCommon): environment names; see README.md.
namespace Brimerel.ICSCommon.ApiClient
{
    /// <summary>The cloud environments the agent can be pointed at (app setting SysadexEnvironment).</summary>
    public enum SysadexEnvironmentType
    {
        LOCAL, LocalDevelopment, DEV, DEV3, DEV4, TEST, TEST3, TEST4, STAGE, PROD
    }
}
