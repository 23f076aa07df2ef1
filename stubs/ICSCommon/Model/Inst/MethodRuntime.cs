// Stand-in for the cloud platform's shared model library (Brimerel.ICSCommon); see README.md.
using System;
using System.Collections.Generic;

namespace Brimerel.ICSCommon.Model.Inst
{
    /// <summary>The run times measured for one instrument method (key: method name and file hash).</summary>
    public class MethodRuntime
    {
        public string Id { get; set; }
        public string MethodKey { get; set; }
        public List<MethodRuntimeMeasurement> Measurements { get; set; }
    }

    public class MethodRuntimeMeasurement
    {
        /// <summary>Minutes.</summary>
        public double MeasuredRunTime { get; set; }
        public DateTime MeasurementDate { get; set; }
    }

    /// <summary>A new run time measurement (minutes) of a method.</summary>
    public class AddMethodRuntimeMeasurement
    {
        public string MethodName { get; set; }
        public string MethodHash { get; set; }
        public double MeasuredRunTime { get; set; }
    }

    /// <summary>The method of a queued sample: its file name and hash.</summary>
    public class SampleMethodHash
    {
        public string InstMethodName { get; set; }
        public string InstMethodHash { get; set; }
    }
}
