/*
 * Stores and reads method run times in the local database, grouping timed measurements under a
 * method identified by its name and hash. GetByDeviceId turns the flat rows returned for a device
 * into one LocalMethodRunTime per id, merging their measurement lists. AddMeasurements appends
 * each new measurement under its method, creating the method first when it has no rows. Once nine
 * or more rows exist for a method, it drops the row with the lowest measurement row id before
 * adding the new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agent.InstrumentConfigReporter.Dal.SqLiteModels;
using Brimerel.Adapt.BaseModel;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.ICSCommon.Model.Inst;

namespace Agent.InstrumentConfigReporter.Logic
{
    public class MethodRunTimeLogic : IMethodRunTimeLogic
    {
        private readonly ILocalAgentDb _localAgentDb;
        /// <summary>
        /// Row limit per method key. At or above it, the oldest row is deleted before each insert.
        /// </summary>
        private const int maxMeasurements = 9;


        public MethodRunTimeLogic(ILocalAgentDb localAgentDb)
        {
            _localAgentDb = localAgentDb;
        }

        public BaseResult<List<LocalMethodRunTime>> GetByDeviceId(string deviceId)
        {
            var result = new BaseResult<List<LocalMethodRunTime>>();
            try
            {
                var methodRuntimes = _localAgentDb.MethodRuntimeDal.GetByDeviceId(deviceId);
                var localMethodRunTimes = new List<LocalMethodRunTime>();
                //Parent entity
                foreach (LocalMethodRuntimeVm methodRuntime in methodRuntimes)
                {
                    {
                        LocalMethodRunTime mrt = MethodRunTimeMapper.ToMethodRunTime(methodRuntime);

                        // Rows that share an id are merged. The first mapped entry is kept and
                        // later rows add their measurements to it, so three rows with id 4 yield
                        // one entry holding all three rows' measurements.
                        if (localMethodRunTimes.Exists(i => i.Id == mrt.Id))
                        {
                            localMethodRunTimes.FirstOrDefault(i => i.Id == methodRuntime.Id).runTimeMeasurements.AddRange(mrt.runTimeMeasurements);
                        }
                        else
                        {
                            localMethodRunTimes.Add(mrt);
                        }
                    }

                }

                result.IsSuccess = true;

                result.Result = localMethodRunTimes;

                return result;
            }
            catch (Exception exception)
            {
                // Any exception becomes a failed result that carries only its message, and nothing
                // is thrown to the caller.
                result.IsSuccess = false;
                result.Error = exception.Message;

                return result;
            }
        }

        public void AddMeasurements(List<AddMethodRuntimeMeasurement> addMeasurements)
        {
            foreach (var addMeasurement in addMeasurements)
            {
                // The name and hash form the key that finds the method's existing rows.
                var methodKey = LocalMethodRunTime.FormatMethodKey(addMeasurement.MethodName, addMeasurement.MethodHash);
                var methodRuntimes = _localAgentDb.MethodRuntimeDal.GetByMethodKey(methodKey);
                if (methodRuntimes.Count == 0)
                {
                    var localMethodRunTime = new LocalMethodRunTime(addMeasurement.MethodName, addMeasurement.MethodHash);
                    // The id that Insert returns for the new parent links the first measurement to
                    // it. Measurements are dated in UTC.
                    int insertedId = _localAgentDb.MethodRuntimeDal.Insert(localMethodRunTime);
                    var runTimeMeasurement = new LocalMethodRunTimeMeasurement()
                    {
                        MeasurementDate = DateTime.UtcNow,
                        MeasuredRunTime = addMeasurement.MeasuredRunTime,
                        MethodRunTimeId = insertedId
                    };
                    _localAgentDb.MethodRuntimeDal.InsertRunTimeMeasurement(runTimeMeasurement);
                }
                else
                {
                    // With 9 rows returned for the key, the row with the lowest MeasurementRowId
                    // is deleted, so the insert that follows brings the key back to 9.
                    if (methodRuntimes.FirstOrDefault() != null && methodRuntimes.Count >= maxMeasurements)
                    {

                        var earliestRuntimeMeasurement = methodRuntimes.OrderBy(i => i.MeasurementRowId).FirstOrDefault();


                        if (earliestRuntimeMeasurement != null)
                        {
                            _localAgentDb.MethodRuntimeDal.DeleteMesurement(earliestRuntimeMeasurement.MeasurementRowId);

                        }
                    }

                    // The method id is read from the first row of the list fetched above, which is
                    // still in memory even if that row was just deleted.
                    _localAgentDb.MethodRuntimeDal.InsertRunTimeMeasurement(new LocalMethodRunTimeMeasurement()
                    {
                        MeasurementDate = DateTime.UtcNow,
                        MeasuredRunTime = addMeasurement.MeasuredRunTime,
                        MethodRunTimeId = methodRuntimes.First().Id
                    });



                }


            }
        }
    }
}
