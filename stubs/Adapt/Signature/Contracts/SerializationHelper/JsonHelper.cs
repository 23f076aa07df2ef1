// Stand-in for the Adapt platform's shared model library (Brimerel.Adapt); see README.md.
using System;
using System.Collections.Generic;
using System.Globalization;
using Brimerel.Adapt.Signature.Contracts.Keys;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brimerel.Adapt.Signature.Contracts.SerializationHelper
{
    /// <summary>JSON of signature packets (Newtonsoft.Json); property names are matched ignoring case.</summary>
    public class JsonHelper
    {
        public string SearializeJson(object obj, Formatting formatting = Formatting.None)
        {
            return JsonConvert.SerializeObject(obj, formatting);
        }

        public T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// Checks that the text is a signature packet: an object whose "@graph" array holds at least
        /// one adapt:Signature node with an Id, a TimeStart and TimeEnd date and a Facet array;
        /// every graph node and facet has an "@type"; a declaration facet has a Declaring array,
        /// any other facet an Id, a Specification and a TimeEnd date. The problems found are listed
        /// in errors.
        /// </summary>
        public bool ValidateJsonString(string json, out IList<string> errors)
        {
            errors = new List<string>();
            JToken root;
            try
            {
                root = JToken.Parse(json ?? "");
            }
            catch (JsonReaderException ex)
            {
                errors.Add("Not valid JSON: " + ex.Message);
                return false;
            }

            var packet = root as JObject;
            if (packet == null)
            {
                errors.Add("A signature packet must be a JSON object.");
                return false;
            }
            var graph = Get(packet, "@graph") as JArray;
            if (graph == null)
            {
                errors.Add("\"@graph\" must be an array.");
                return false;
            }

            var signatureCount = 0;
            for (var i = 0; i < graph.Count; i++)
            {
                var path = "@graph[" + i + "]";
                var node = graph[i] as JObject;
                var type = node == null ? null : NodeType.Of(node);
                if (string.IsNullOrWhiteSpace(type))
                {
                    errors.Add(path + " must be an object with an \"@type\".");
                    continue;
                }
                if (type != SignatureTypes.Signature)
                {
                    continue;
                }

                signatureCount++;
                RequireText(node, "Id", path, errors);
                RequireDate(node, "TimeStart", path, errors);
                RequireDate(node, "TimeEnd", path, errors);
                var facets = Get(node, "Facet") as JArray;
                if (facets == null)
                {
                    errors.Add(path + ".Facet must be an array.");
                    continue;
                }
                for (var j = 0; j < facets.Count; j++)
                {
                    ValidateFacet(facets[j] as JObject, path + ".Facet[" + j + "]", errors);
                }
            }
            if (signatureCount == 0)
            {
                errors.Add("\"@graph\" holds no \"" + SignatureTypes.Signature + "\" node.");
            }
            return errors.Count == 0;
        }

        private static void ValidateFacet(JObject facet, string path, IList<string> errors)
        {
            var type = facet == null ? null : NodeType.Of(facet);
            if (string.IsNullOrWhiteSpace(type))
            {
                errors.Add(path + " must be an object with an \"@type\".");
                return;
            }
            if (type == SignatureTypes.DeclarationSignatureItem)
            {
                if (!(Get(facet, "Declaring") is JArray))
                {
                    errors.Add(path + ".Declaring must be an array.");
                }
                return;
            }
            RequireText(facet, "Id", path, errors);
            RequireText(facet, "Specification", path, errors);
            RequireDate(facet, "TimeEnd", path, errors);
        }

        private static JToken Get(JObject node, string name)
        {
            return node.GetValue(name, StringComparison.OrdinalIgnoreCase);
        }

        private static void RequireText(JObject node, string name, string path, IList<string> errors)
        {
            var value = Get(node, name);
            if (value == null || value.Type != JTokenType.String || string.IsNullOrWhiteSpace((string)value))
            {
                errors.Add(path + "." + name + " must be a non-empty string.");
            }
        }

        private static void RequireDate(JObject node, string name, string path, IList<string> errors)
        {
            var value = Get(node, name);
            DateTime date;
            var isDate = value != null && (value.Type == JTokenType.Date
                || (value.Type == JTokenType.String && DateTime.TryParse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out date)));
            if (!isDate)
            {
                errors.Add(path + "." + name + " must be a date.");
            }
        }
    }
}
