/*
 * Declares joining two path strings into one behind an interface.
 */
namespace Brimerel.Agent.Service.Contracts
{
    /// <summary>Path operations.</summary>
    public interface IPathManager
    {
        string Combine(string path1, string path2);
    }
}
