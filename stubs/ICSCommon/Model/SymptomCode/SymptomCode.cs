// Stand-in for the cloud platform's shared model library (Brimerel.ICSCommon); see README.md.
using System.Collections.Generic;

namespace Brimerel.ICSCommon.Model.SymptomCode
{
    /// <summary>A list of service symptom codes and the materials (instrument models) it applies to.</summary>
    public class SymptomCode
    {
        public string SymptomListId { get; set; }
        public List<string> SymptomCodes { get; set; }
        public List<string> MaterialIds { get; set; }
    }
}
