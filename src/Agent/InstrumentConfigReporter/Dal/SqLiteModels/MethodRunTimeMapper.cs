/*
 * Extension methods that turn runtime records into LocalMethodRunTime objects with a measurement
 * list. The view-model form always gives one measurement, and the MethodRuntime form gives one per
 * element of Measurements. In both, each measurement's MethodRunTimeId is the parent's Id.
 */
using System.Collections.Generic;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.ICSCommon.Model.Inst;

namespace Agent.InstrumentConfigReporter.Dal.SqLiteModels
{
    public static class MethodRunTimeMapper
    {
        public static LocalMethodRunTime ToMethodRunTime(this LocalMethodRuntimeVm localMethodRuntime)
        {
            // The flat view model carries a single reading, so the list has exactly one entry,
            // linked to the parent through localMethodRuntime.Id.
            return new LocalMethodRunTime()
            {
                MongoId = localMethodRuntime.MongoId,
                MethodKey = localMethodRuntime.MethodKey,
                Id = localMethodRuntime.Id,
                runTimeMeasurements = new List<LocalMethodRunTimeMeasurement>
                {
                    new LocalMethodRunTimeMeasurement
                    {
                        MeasurementDate = localMethodRuntime.MeasurementDate,
                        MethodRunTimeId = localMethodRuntime.Id,
                        MeasuredRunTime = localMethodRuntime.MeasuredRunTime
                    }
                }
            };
        }

        /// <summary>
        /// The local Id comes from the caller, and the source's own Id is kept as MongoId.
        /// </summary>
        public static LocalMethodRunTime ToLocalMethodRunTime(this MethodRuntime methodRuntime, int id)
        {
            var ret = new LocalMethodRunTime()
            {
                MongoId = methodRuntime.Id,
                MethodKey = methodRuntime.MethodKey,
                runTimeMeasurements = new List<LocalMethodRunTimeMeasurement>(),
                Id = id
            };

            // Empty Measurements gives an empty list, and ret.Id is already set from id.
            foreach (var msmnt in methodRuntime.Measurements)
            {
                ret.runTimeMeasurements.Add(new LocalMethodRunTimeMeasurement
                {
                    MeasuredRunTime = msmnt.MeasuredRunTime,
                    MeasurementDate = msmnt.MeasurementDate,
                    MethodRunTimeId = ret.Id
                });
            }
            return ret;
        }
    }
}
