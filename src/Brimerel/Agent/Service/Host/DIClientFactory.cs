using Brimerel.Agent.Service.Contracts.DeviceCommunication;
using Brimerel.AgentApiClient;

namespace Brimerel.Agent.Service.Host
{
    /// <summary>Makes the HTTP clients of the device-integration services.</summary>
    public class DIClientFactory : IDIClientFactory
    {
        public DIClient CreateDIClient(string baseUrl)
        {
            return new DIClient(baseUrl);
        }
    }
}
