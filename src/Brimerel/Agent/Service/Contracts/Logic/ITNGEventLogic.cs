namespace Brimerel.Agent.Service.Contracts.Logic
{
    /// <summary>Handling of the TNG events (no member is called by this module).</summary>
    public interface ITNGEventLogic
    {
    }
}
