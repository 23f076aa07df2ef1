using System.Collections.Generic;
using Brimerel.Adapt.Signature.Contracts.Model;

namespace Brimerel.Agent.InstrumentConfigReporter.Dal.AgentServiceManifest
{
    /// <summary>
    /// Describes a published service: identity, endpoint, routes, auth data and metadata.
    /// </summary>
    public class ServiceManifest
    {

        /// <summary>
        /// The collections start empty, so a fresh manifest never has them null, though setters can
        /// still assign null.
        /// </summary>
        public ServiceManifest()
        {
            Routes = new List<ServiceRoute>();
            AuthInfo = new Dictionary<string, string>();
            Metadata = new Dictionary<string, string>();
        }

        /// <summary>
        /// Vendor agent (company) name who created this service
        /// </summary>
        public string VendorName { get; set; }

        /// <summary>
        /// Id of the service
        /// </summary>
        public string ServiceId { get; set; }

        /// <summary>
        /// Api version of the service
        /// </summary>
        public string ApiVersion { get; set; }

        /// <summary>
        /// The assembly version of the service. Not the same as the API version
        /// </summary>
        public string AssemblyVersion { get; set; }

        /// <summary>
        /// User friendly name of the service
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Full description of the service for the client monitoring service
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Url endpoint base of the service
        /// </summary>
        public string Endpoint { get; set; }

        /// <summary>
        /// All the routes this service supports
        /// </summary>
        public List<ServiceRoute> Routes { get; set; }

        /// <summary>
        /// Contains any authentication information required by the consumer of the service such as a JWT token
        /// </summary>
        public Dictionary<string, string> AuthInfo { get; set; }

        /// <summary>
        /// String key value map of additional metadata to the service
        /// </summary>
        public Dictionary<string, string> Metadata { get; set; }
    }
}
