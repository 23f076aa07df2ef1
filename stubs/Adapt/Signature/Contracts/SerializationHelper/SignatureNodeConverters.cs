// Stand-in for the Adapt platform's shared model library (Brimerel.Adapt); see README.md.
using System;
using Brimerel.Adapt.Signature.Contracts.Keys;
using Brimerel.Adapt.Signature.Contracts.Model;
using Brimerel.Adapt.Signature.Contracts.Signature;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brimerel.Adapt.Signature.Contracts.SerializationHelper
{
    /// <summary>Reads a "@graph" node: adapt:Signature as Signature, anything else as the JToken read.</summary>
    internal class GraphNodeConverter : JsonConverter
    {
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType)
        {
            return true;
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);
            var node = token as JObject;
            if (node != null && NodeType.Of(node) == SignatureTypes.Signature)
            {
                var signature = new Signature.Signature();
                serializer.Populate(node.CreateReader(), signature);
                return signature;
            }
            return token.Type == JTokenType.Null ? null : token;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>Reads a facet: adapt:DeclarationSignatureItem as DeclarationSignatureItem, any other as Facet.</summary>
    internal class FacetConverter : JsonConverter
    {
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType)
        {
            return typeof(Facet).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);
            var node = token as JObject;
            if (node == null)
            {
                return null;
            }
            Facet facet = NodeType.Of(node) == SignatureTypes.DeclarationSignatureItem ? new DeclarationSignatureItem() : new Facet();
            serializer.Populate(node.CreateReader(), facet);
            return facet;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }

    internal static class NodeType
    {
        /// <summary>The "@type" of a node, or null.</summary>
        public static string Of(JObject node)
        {
            return (node.GetValue(SignatureTypes.TypeProperty) as JValue)?.Value as string;
        }
    }
}
