using System;
using System.Collections.Generic;
using System.Linq;

namespace Brimerel.Agent.Service.Model.SqliteModel
{
    /// <summary>An instrument method and its measured run times, a row of MethodRunTime2.</summary>
    public class LocalMethodRunTime
    {
        public LocalMethodRunTime()
        {
        }

        public LocalMethodRunTime(string methodName, string methodHash)
        {
            MethodKey = FormatMethodKey(methodName, methodHash);
        }

        public int Id { get; set; }
        public string MethodKey { get; set; }
        public string MongoId { get; set; }
        public List<LocalMethodRunTimeMeasurement> runTimeMeasurements { get; set; }

        /// <summary>The median of the measured run times in minutes, null without measurements.</summary>
        public float? MedianRuntime
        {
            get
            {
                var sorted = runTimeMeasurements?.Select(m => m.MeasuredRunTime).OrderBy(t => t).ToList();
                if (sorted == null || sorted.Count == 0)
                {
                    return null;
                }
                var mid = sorted.Count / 2;
                return (float)(sorted.Count % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2);
            }
        }

        public static string FormatMethodKey(string methodName, string methodHash)
        {
            return $"{methodName}_{methodHash}";
        }
    }

    /// <summary>One measured run time of a method, a row of MethodRuntimeMeasurement2.</summary>
    public class LocalMethodRunTimeMeasurement
    {
        public int Id { get; set; }
        public double MeasuredRunTime { get; set; }
        public DateTime MeasurementDate { get; set; }
        public int MethodRunTimeId { get; set; }
    }

    /// <summary>A method joined with one of its measurements.</summary>
    public class LocalMethodRuntimeVm
    {
        public int Id { get; set; }
        public string MethodKey { get; set; }
        public string MongoId { get; set; }
        public double MeasuredRunTime { get; set; }
        public DateTime MeasurementDate { get; set; }
        public int MeasurementRowId { get; set; }
    }
}
