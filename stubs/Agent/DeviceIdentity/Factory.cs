// Stand-in for the device identity sign-in service (outside this program): issues an unsigned token with an expiry; see README.md.
using System;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brimerel.Agent.DeviceIdentity
{
    /// <summary>
    /// Stands in for the device identity sign-in service: issues this device an unsigned JSON web token
    /// ("header.payload." in base64url JSON, alg "none") that expires after TokenLifetimeSeconds.
    /// </summary>
    public static class Factory
    {
        public const int TokenLifetimeSeconds = 3600;

        public static Task<string> GetJsonWebTokenAsync()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var header = new JObject { ["alg"] = "none", ["typ"] = "JWT" };
            var payload = new JObject { ["iat"] = now, ["exp"] = now + TokenLifetimeSeconds };
            return Task.FromResult(Base64UrlEncode(header) + "." + Base64UrlEncode(payload) + ".");
        }

        /// <summary>Seconds from now until the token's "exp" claim; negative once it has expired.</summary>
        public static int GetJwtExpireInSeconds(string jwt)
        {
            string[] parts = (jwt ?? "").Split('.');
            if (parts.Length < 2)
            {
                throw new FormatException("Not a JSON web token");
            }

            JObject payload = JObject.Parse(Encoding.UTF8.GetString(Base64UrlDecode(parts[1])));
            JToken exp = payload["exp"];
            if (exp == null)
            {
                throw new FormatException("The JSON web token has no exp claim");
            }

            long seconds = exp.Value<long>() - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, seconds));
        }

        private static string Base64UrlEncode(JObject json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static byte[] Base64UrlDecode(string text)
        {
            string base64 = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }
    }
}
