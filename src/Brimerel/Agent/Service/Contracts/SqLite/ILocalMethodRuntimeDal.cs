/*
 * Declares storage of method run times and their measurements: single and bulk inserts, view-model
 * lookups by device id or method key, and deletion of one measurement by row id.
 */
using System.Collections.Generic;
using Brimerel.Agent.Service.Model.SqliteModel;

namespace Brimerel.Agent.Service.Contracts.SqLite
{
    /// <summary>Persistence of LocalMethodRuntimeDal.</summary>
    public interface ILocalMethodRuntimeDal
    {
        int Insert(LocalMethodRunTime methodRunTime);
        List<LocalMethodRuntimeVm> GetByDeviceId(string deviceId);
        int InsertRunTimeMeasurement(LocalMethodRunTimeMeasurement methodRunTimeMeasurement);
        List<LocalMethodRuntimeVm> GetByMethodKey(string methodKey);
        void DeleteMesurement(int rowid);
        int InsertRunTimeMeasurements(List<LocalMethodRunTimeMeasurement> methodRunTimeMeasurements);
        int InsertRunTimes(List<LocalMethodRunTime> methodRunTimes);
    }
}
