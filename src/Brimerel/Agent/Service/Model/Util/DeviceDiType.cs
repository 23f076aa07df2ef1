namespace Brimerel.Agent.Service.Model.Util
{
    /// <summary>How the agent talks to the TNG device-integration service.</summary>
    public enum DeviceDiType
    {
        OpenAccess = 0,
        FlexSecured = 1,

        // Set names share the registered keys' values: Http is plain (OpenAccess), NetTcp and Https are secure (FlexSecured).
        Http = OpenAccess,
        NetTcp = FlexSecured,
        Https = FlexSecured
    }
}
