namespace Brimerel.Agent.Service.Contracts
{
    /// <summary>Sends the locally buffered messages to the cloud.</summary>
    public interface ISynchronizeDataToCloud
    {
        /// <summary>Starts a synchronization unless one is running; waitUntilFinished blocks the caller until it ends.</summary>
        void TrySynchronize(bool waitUntilFinished = false);
    }
}
