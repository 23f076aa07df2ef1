/*
 * Declares reading stored method runtimes for a device id, wrapped in a BaseResult, and adding a
 * batch of runtime measurements.
 */
using System.Collections.Generic;
using Brimerel.Adapt.BaseModel;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.ICSCommon.Model.Inst;
namespace Agent.InstrumentConfigReporter.Logic
{
    public interface IMethodRunTimeLogic
    {
        BaseResult<List<LocalMethodRunTime>> GetByDeviceId(string deviceId);

        void AddMeasurements(List<AddMethodRuntimeMeasurement> addMeasurements);
    }
}
