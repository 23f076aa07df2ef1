// Stand-in for the HTTP client base libraries (Brimerel.ApiClientBase, Brimerel.AgentApiClient); see README.md.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using Brimerel.Adapt.BaseModel;
using Newtonsoft.Json;

namespace Brimerel.ApiClientBase
{
    /// <summary>
    /// A JSON client of an HTTP API over HttpClient and Newtonsoft.Json. Relative URLs are resolved
    /// against the base URL (or the base given for the call); absolute http(s) URLs are used as
    /// they are. A gateway client's responses are BaseResult envelopes; any other client's response
    /// body is the result itself. HTTP errors and failed calls come back with IsSuccess false.
    /// </summary>
    public class ApiClientBaseClass
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        private readonly string _baseUrl;
        private readonly string _serviceId;
        private readonly string _accessToken;

        /// <param name="baseUrl">Base of the relative URLs.</param>
        /// <param name="serviceId">Names the calling service (sent as the User-Agent).</param>
        /// <param name="accessToken">Bearer token sent with every call; null for none.</param>
        public ApiClientBaseClass(string baseUrl, string serviceId, string accessToken)
        {
            _baseUrl = baseUrl;
            _serviceId = serviceId;
            _accessToken = accessToken;
        }

        /// <summary>True (the default) when the API answers with BaseResult envelopes.</summary>
        public bool IsGatewayClient { get; set; } = true;

        public BaseResult<T> SendGetRequest<T>(string url, List<HeaderValue> headers = null, string baseUrl = null)
        {
            return Send<T>(HttpMethod.Get, ResolveUrl(url, baseUrl), null, headers);
        }

        public BaseResult<T> SendPostRequest<T>(object body, string url, List<HeaderValue> headers = null)
        {
            return Send<T>(HttpMethod.Post, ResolveUrl(url, null), body, headers);
        }

        public BaseResult<T> SendDeleteRequest<T>(string url, List<HeaderValue> headers = null)
        {
            return Send<T>(HttpMethod.Delete, ResolveUrl(url, null), null, headers);
        }

        private string ResolveUrl(string url, string baseUrl)
        {
            url = url ?? "";
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return url;
            }
            var root = baseUrl ?? _baseUrl ?? "";
            return root.TrimEnd('/') + "/" + url.TrimStart('/');
        }

        private BaseResult<T> Send<T>(HttpMethod method, string url, object body, List<HeaderValue> headers)
        {
            try
            {
                using (var request = new HttpRequestMessage(method, url))
                {
                    // The caller's headers win over the defaults of the same name.
                    var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    if (!string.IsNullOrEmpty(_serviceId))
                    {
                        values["User-Agent"] = _serviceId;
                    }
                    if (!string.IsNullOrEmpty(_accessToken))
                    {
                        values["Authorization"] = "Bearer " + _accessToken;
                    }
                    foreach (var header in Snapshot(headers))
                    {
                        values[header.Name] = header.Value;
                    }
                    foreach (var value in values)
                    {
                        request.Headers.TryAddWithoutValidation(value.Key, value.Value);
                    }
                    if (body != null)
                    {
                        request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                    }

                    using (var response = Http.SendAsync(request).GetAwaiter().GetResult())
                    {
                        var content = response.Content == null ? null : response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        if (!response.IsSuccessStatusCode)
                        {
                            return new BaseResult<T>
                            {
                                IsSuccess = false,
                                ReasonPhrase = response.ReasonPhrase,
                                Error = (int)response.StatusCode + " " + response.ReasonPhrase,
                                ErrorDetail = content
                            };
                        }
                        if (IsGatewayClient)
                        {
                            var envelope = string.IsNullOrWhiteSpace(content) ? null : JsonConvert.DeserializeObject<BaseResult<T>>(content);
                            if (envelope == null)
                            {
                                return new BaseResult<T> { IsSuccess = false, ReasonPhrase = response.ReasonPhrase, Error = "Empty response from " + url };
                            }
                            envelope.ReasonPhrase = envelope.ReasonPhrase ?? response.ReasonPhrase;
                            return envelope;
                        }
                        return new BaseResult<T>
                        {
                            IsSuccess = true,
                            ReasonPhrase = response.ReasonPhrase,
                            Result = string.IsNullOrWhiteSpace(content) ? default(T) : JsonConvert.DeserializeObject<T>(content)
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                var inner = ex.GetBaseException();
                return new BaseResult<T>
                {
                    IsSuccess = false,
                    Error = ex.Message,
                    ErrorDetail = method + " " + url + ": " + inner.Message,
                    Exception = ex
                };
            }
        }

        /// <summary>A copy of the headers; callers renew their list under a lock on it.</summary>
        private static List<HeaderValue> Snapshot(List<HeaderValue> headers)
        {
            if (headers == null)
            {
                return new List<HeaderValue>();
            }
            lock (headers)
            {
                return headers.Where(h => h != null && !string.IsNullOrEmpty(h.Name)).ToList();
            }
        }
    }
}
