using Brimerel.AgentApiClient;

namespace Brimerel.Agent.Service.Contracts.DeviceCommunication
{
    /// <summary>Makes the HTTP clients of the device-integration services.</summary>
    public interface IDIClientFactory
    {
        DIClient CreateDIClient(string baseUrl);
    }
}
