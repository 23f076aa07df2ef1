// Stand-in for the Foundation acquisition service client library (outside this program); see README.md.
namespace BrimerelFisher.Foundation.Data
{
    /// <summary>The agent only imports this namespace; this type makes it exist.</summary>
    internal static class NamespaceMarker
    {
    }
}
