// Stand-in for the cloud platform's shared model library (Brimerel.ICSCommon); see README.md.
using System.Collections.Generic;

namespace Brimerel.ICSCommon.Model.Inst
{
    /// <summary>A change of the configured instruments.</summary>
    public class DetailInstConfigurationEvent
    {
        public string FirstMassSpecImageName { get; set; }
        public List<InstConfigurationChange> Configured { get; set; }
    }
}
