// Stand-in for the cloud platform's shared model library (Brimerel.ICSCommon); see README.md.
using System;

namespace Brimerel.ICSCommon.Model.Inst
{
    /// <summary>The measured start and completion (local time) of one acquired sample.</summary>
    public class AcqQueueSampleMeasurement
    {
        public string Id { get; set; }
        public DateTime? MeasuredStart { get; set; }
        public DateTime? MeasuredComplete { get; set; }

        /// <summary>Minutes from start to completion; null until both are known.</summary>
        public double? MeasuredRunTime()
        {
            if (!MeasuredStart.HasValue || !MeasuredComplete.HasValue || MeasuredComplete.Value < MeasuredStart.Value)
            {
                return null;
            }
            return (MeasuredComplete.Value - MeasuredStart.Value).TotalMinutes;
        }

        /// <summary>The measured run time of a completed sample, else the minutes it has run so far (0 if not started).</summary>
        public double MeasuredOrCurrentRunTime()
        {
            var measured = MeasuredRunTime();
            if (measured.HasValue)
            {
                return measured.Value;
            }
            if (!MeasuredStart.HasValue)
            {
                return 0;
            }
            return Math.Max(0, (DateTime.Now - MeasuredStart.Value).TotalMinutes);
        }
    }
}
