namespace Brimerel.Agent.Service.Contracts.DeviceCommunication
{
    /// <summary>Whether the TNG device-integration service answers.</summary>
    public interface IDIHeartBeat
    {
        bool IsAlive { get; }

        bool Ping();
    }
}
