// Stand-in for the Adapt platform's shared model library (Brimerel.Adapt); see README.md.
using System.Collections.Generic;

namespace Brimerel.Adapt.Signature.Contracts.Signature
{
    /// <summary>A declared item (module) and the ids of its components.</summary>
    public class DeclarationComponentItem
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public string Model { get; set; }
        public string Serial { get; set; }
        public string MaterialID { get; set; }
        public string Version { get; set; }
        public List<string> Components { get; set; } = new List<string>();
    }
}
