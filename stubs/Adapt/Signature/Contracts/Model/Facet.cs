// Stand-in for the Adapt platform's shared model library (Brimerel.Adapt); see README.md.
using System;
using System.Collections.Generic;
using Brimerel.Adapt.Signature.Contracts.Keys;
using Newtonsoft.Json;

namespace Brimerel.Adapt.Signature.Contracts.Model
{
    /// <summary>
    /// One facet of a signature: a measured or declared aspect (Specification) of an item (Id) over
    /// a time span, in metric categories. Facets whose "@type" is adapt:DeclarationSignatureItem
    /// are read as DeclarationSignatureItem.
    /// </summary>
    public class Facet
    {
        [JsonProperty(SignatureTypes.TypeProperty)]
        public string Type { get; set; } = SignatureTypes.Facet;

        public string Id { get; set; }
        public string Specification { get; set; }
        public List<string> MetricCategory { get; set; } = new List<string>();
        public DateTime TimeStart { get; set; }
        public DateTime TimeEnd { get; set; }
    }
}
