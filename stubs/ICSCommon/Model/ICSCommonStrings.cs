// Stand-in for the cloud platform's shared model library (Brimerel.ICSCommon); see README.md.
namespace Brimerel.ICSCommon.Model
{
    /// <summary>The library's display strings. The agent only names the class (an alias in FriendlyDisplay.cs).</summary>
    public static class ICSCommonStrings
    {
    }
}
