// Stand-in for the cloud platform's shared model library (Brimerel.ICSCommon); see README.md.
namespace Brimerel.ICSCommon.Model.Base
{
    /// <summary>The agent only imports this namespace; this type makes it exist.</summary>
    internal static class NamespaceMarker
    {
    }
}
