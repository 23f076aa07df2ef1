// Stand-in for the HTTP client base libraries (Brimerel.ApiClientBase, Brimerel.AgentApiClient); see README.md.
namespace Brimerel.ApiClientBase
{
    /// <summary>An HTTP request header.</summary>
    public class HeaderValue
    {
        public HeaderValue(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public string Value { get; }
    }
}
