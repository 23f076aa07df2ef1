// Stand-in for the Adapt platform's shared model library (Brimerel.Adapt); see README.md.
using System.Collections.Generic;
using System.Linq;
using Brimerel.Adapt.Signature.Contracts.Model;
using Brimerel.Adapt.Signature.Contracts.SerializationHelper;
using Newtonsoft.Json;

namespace Brimerel.Adapt.Signature.Contracts.Signature
{
    /// <summary>
    /// A signature packet, JSON-LD style: the nodes of "@graph" are typed by "@type". Nodes of type
    /// adapt:Signature are read as Signature; any other node is kept as read (a JToken). Example:
    /// {"@graph":[{"@type":"adapt:Signature","Id":"p1","Provider":"TNG","TimeStart":"2024-03-01T10:00:00Z",
    /// "TimeEnd":"2024-03-01T11:00:00Z","Facet":[{"@type":"adapt:Facet","Id":"ms1","Specification":"vacuum",
    /// "MetricCategory":["Health"],"TimeStart":"...","TimeEnd":"..."}]}]}
    /// </summary>
    public class SignaturePacket
    {
        [JsonProperty("@graph", ItemConverterType = typeof(GraphNodeConverter))]
        public List<object> Graph { get; set; } = new List<object>();

        /// <summary>The facets of all signatures of the graph, in order.</summary>
        [JsonIgnore]
        public IEnumerable<Facet> Facet
        {
            get
            {
                if (Graph == null)
                {
                    return Enumerable.Empty<Facet>();
                }
                return Graph.OfType<Signature>().Where(s => s.Facet != null).SelectMany(s => s.Facet);
            }
        }
    }
}
