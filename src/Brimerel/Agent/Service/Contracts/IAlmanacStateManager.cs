namespace Brimerel.Agent.Service.Contracts
{
    /// <summary>Whether Almanac (instrument status reporting) is enabled for this instrument.</summary>
    public interface IAlmanacStateManager
    {
        bool IsAlmanacEnabled { get; }
    }
}
