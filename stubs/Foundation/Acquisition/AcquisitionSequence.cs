// Stand-in for the Foundation acquisition service client library (outside this program); see README.md.
using System;
using System.Collections.Generic;

namespace BrimerelFisher.Foundation.Acquisition
{
    /// <summary>A sequence of samples known to the acquisition service.</summary>
    public class AcquisitionSequence
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public List<AcquisitionSample> AcquisitionSamples { get; set; } = new List<AcquisitionSample>();
    }
}
