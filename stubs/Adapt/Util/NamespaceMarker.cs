// Stand-in for the Adapt platform's shared model library (Brimerel.Adapt); see README.md.
namespace Brimerel.Adapt.Util
{
    /// <summary>The agent only imports this namespace; this type makes it exist.</summary>
    internal static class NamespaceMarker
    {
    }
}
