// Stand-in for the Adapt platform's shared model library (Brimerel.Adapt); see README.md.
using System;
using System.Collections.Generic;
using Brimerel.Adapt.Signature.Contracts.Keys;
using Brimerel.Adapt.Signature.Contracts.Model;
using Brimerel.Adapt.Signature.Contracts.SerializationHelper;
using Newtonsoft.Json;

namespace Brimerel.Adapt.Signature.Contracts.Signature
{
    /// <summary>A signature: what a provider (a device service) reported over a time span, as facets.</summary>
    public class Signature
    {
        [JsonProperty(SignatureTypes.TypeProperty)]
        public string Type { get; set; } = SignatureTypes.Signature;

        public string Id { get; set; }
        public string Provider { get; set; }
        public DateTime TimeStart { get; set; }
        public DateTime TimeEnd { get; set; }

        [JsonProperty(ItemConverterType = typeof(FacetConverter))]
        public List<Facet> Facet { get; set; } = new List<Facet>();
    }
}
