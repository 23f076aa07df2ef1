namespace Brimerel.Agent.Service.Contracts.DeviceCommunication
{
    /// <summary>The gas chromatography device-integration client.</summary>
    public interface IGasChromatographyDIClient
    {
        /// <summary>Starts the token renewal and the registration for signatures with the service.</summary>
        void GCDIRegistration();
    }
}
