// Stand-in for the HTTP client base libraries (Brimerel.ApiClientBase, Brimerel.AgentApiClient); see README.md.
using System.Collections.Generic;
using Brimerel.Adapt.BaseModel;
using Brimerel.ApiClientBase;

namespace Brimerel.AgentApiClient
{
    /// <summary>
    /// The client of a device-integration service (TNG): plain JSON responses (no envelope), and
    /// headers (such as the bearer token) given per call.
    /// </summary>
    public class DIClient : ApiClientBaseClass
    {
        public DIClient(string baseUrl)
            : base(baseUrl, "DIClient", null)
        {
            IsGatewayClient = false;
        }

        public BaseResult<T> SendPostRequestH<T>(object body, string url, List<HeaderValue> headers)
        {
            return SendPostRequest<T>(body, url, headers);
        }

        /// <param name="diBaseUrl">Base of a relative url instead of the client's base URL.</param>
        public BaseResult<T> SendGetRequestH<T>(string url, List<HeaderValue> headers, string diBaseUrl = null)
        {
            return SendGetRequest<T>(url, headers, diBaseUrl);
        }

        public BaseResult<T> SendDeleteRequestH<T>(string url, List<HeaderValue> headers)
        {
            return SendDeleteRequest<T>(url, headers);
        }
    }
}
