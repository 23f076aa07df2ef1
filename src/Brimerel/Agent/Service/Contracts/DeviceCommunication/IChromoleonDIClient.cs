namespace Brimerel.Agent.Service.Contracts.DeviceCommunication
{
    /// <summary>The Chromeleon device-integration client.</summary>
    public interface IChromoleonDIClient
    {
        /// <summary>Starts the token renewal and the registration for signatures with the service.</summary>
        void CMDIRegistration();
    }
}
