// Stand-in for the cloud platform's shared model library (Brimerel.ICSCommon); see README.md.
using System;
using System.Collections.Generic;

namespace Brimerel.ICSCommon.Model.Inst
{
    /// <summary>The runtime part of a status update: the estimate, and the measurements of a finished acquisition.</summary>
    public class UpdateRuntimeEstimate
    {
        public RuntimeEstimate RuntimeEstimate { get; set; }
        public List<AddMethodRuntimeMeasurement> NewMethodRuntimeMeasurements { get; set; }
    }

    /// <summary>The time estimate of the acquisition queue; durations are in minutes, dates in UTC.</summary>
    public class RuntimeEstimate
    {
        public DateTime AcquisitionStartedDate { get; set; }
        public double MeasuredElaspedDuration { get; set; }
        public double RemainingExpectedDuration { get; set; }

        /// <summary>The whole acquisition: the time elapsed and the time expected to remain.</summary>
        public double ExpectedDuration
        {
            get { return MeasuredElaspedDuration + RemainingExpectedDuration; }
        }

        public DateTime? ExpectedCurrentSampleFinish { get; set; }
        public RunTimeEstimateConfidence Confidence { get; set; }
        public string ConfidenceMessage { get; set; }
    }

    public enum RunTimeEstimateConfidence
    {
        ConfidenceOff = 0,
        ConfidenceLow = 1,
        ConfidenceGood = 2
    }

    /// <summary>The estimate for one queued sample; run times in minutes.</summary>
    public class SampleRunTimeEstimate
    {
        public string InstMethodName { get; set; }
        public string InstMethodHash { get; set; }
        public double? EstimatedRunTimeByHistory { get; set; }
        public double MeasuredRunTime { get; set; }
    }
}
