// Stand-in for the Adapt platform's shared model library (Brimerel.Adapt); see README.md.
using Newtonsoft.Json;

namespace Brimerel.Adapt.BaseModel
{
    /// <summary>JSON (Newtonsoft.Json defaults) for objects stored or sent as text.</summary>
    public static class JsonSerializeHelper
    {
        public static string Serialize(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        /// <summary>Null or blank text gives default(T).</summary>
        public static T Deserialize<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return default(T);
            }
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
