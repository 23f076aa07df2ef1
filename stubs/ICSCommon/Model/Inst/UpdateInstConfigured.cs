// Stand-in for the cloud platform's shared model library (Brimerel.ICSCommon); see README.md.
using System;
using System.Collections.Generic;

namespace Brimerel.ICSCommon.Model.Inst
{
    /// <summary>The configured instruments the agent reports to the cloud.</summary>
    public class UpdateInstConfiguredRequest
    {
        public List<InstConfigured> Configured { get; set; }
        public string FirstMassSpecImageName { get; set; }
        public bool IsLandscape { get; set; }
        public string MSSerialNumber { get; set; }
    }

    public class UpdateInstConfiguredResult
    {
        public DateTime ServerDateTimeUTC { get; set; }
    }
}
