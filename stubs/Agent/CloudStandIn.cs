// Stand-in for the cloud (gateway, Adapt inventory, dashboard, Device Connect, signature upload; a server that commands other machines): records each call and answers from a data file; see README.md.
using System;
using System.Collections.Generic;
using Brimerel.Adapt.BaseModel;
using Brimerel.Adapt.BaseModel.DataImport.Types;
using Brimerel.Agent.DeviceConnect;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.DeviceConnect;
using Brimerel.Agent.Service.Contracts.Logic;
using Brimerel.ICSCommon.Model.Inst;
using Brimerel.ICSCommon.Model.Security;
using Brimerel.ICSCommon.Model.ServiceRequest;
using Newtonsoft.Json.Linq;

namespace Brimerel.Agent.Service.Stubs
{
    /// <summary>
    /// The agent's cloud clients. Method calls are recorded; property reads are answered from the data
    /// without a record. A missing entry answers success with an empty result.
    /// </summary>
    public class CloudStandIn : IGwClientFactory, IAdaptGwClient, IDashboardInstrumentStatusWebInternal,
        ISignatureManager, IDeviceConnectClientProviderBase
    {
        public bool IsCloudConnectAllowed => CloudRecorder.Answer(nameof(IsCloudConnectAllowed))?.Value<bool>() ?? true;

        public BaseResult<string> GetHealthCheck()
        {
            return Reply<string>(nameof(GetHealthCheck), null);
        }

        public BaseResult<UpdateInstrumentStateResponse> Update(UpdateInstrumentState updateState)
        {
            return Reply<UpdateInstrumentStateResponse>(nameof(Update), updateState);
        }

        public BaseResult<UpdateInstConfiguredResult> UpdateConfiguredInstruments(UpdateInstConfiguredRequest request)
        {
            return Reply<UpdateInstConfiguredResult>(nameof(UpdateConfiguredInstruments), request);
        }

        public BaseResult<InstSecurityAdapt> Security_ListInstrumentUsersFromCloud(AdaptUserNameInstrumentToken instrumentToken)
        {
            return Reply<InstSecurityAdapt>(nameof(Security_ListInstrumentUsersFromCloud), instrumentToken);
        }

        public BaseResult<AdaptUserNameInstrumentToken> MigrateIconTokenToAdapt(MigrateInstrumentToken migrateInstrumentToken)
        {
            return Reply<AdaptUserNameInstrumentToken>(nameof(MigrateIconTokenToAdapt), migrateInstrumentToken);
        }

        public BaseResult<string> AddInstrumentEvent(AddInstrumentEvent instrumentEvent)
        {
            return Reply<string>(nameof(AddInstrumentEvent), instrumentEvent);
        }

        public BaseResult<List<InventoryTargetResponse>> ValidateSerialNumber(List<InventoryTableModel> inventoryTableModels)
        {
            return Reply<List<InventoryTargetResponse>>(nameof(ValidateSerialNumber), inventoryTableModels);
        }

        public void UpdateInstrumentState(InstrumentStateForDeviceConnect instrumentState)
        {
            CloudRecorder.Record(nameof(UpdateInstrumentState), instrumentState);
        }

        public bool SendSignaturePacket(string signaturePacketJson, string deviceId)
        {
            CloudRecorder.Record(nameof(SendSignaturePacket), new { signaturePacketJson, deviceId });
            return CloudRecorder.Answer(nameof(SendSignaturePacket))?.Value<bool>() ?? true;
        }

        public bool IsConnected => DeviceConnect()?["IsConnected"]?.Value<bool>() ?? true;

        public string DeviceId => DeviceConnect()?["DeviceId"]?.Value<string>() ?? "";

        public void Renew(bool force, string deviceId)
        {
            // IsConnected is read from the data on each use, so after this it shows the data's value.
            CloudRecorder.Record(nameof(Renew), new { force, deviceId });
        }

        private static JToken DeviceConnect()
        {
            return CloudRecorder.Answer("DeviceConnect");
        }

        /// <summary>
        /// Records the call, then answers the data entry as a result; an entry without IsSuccess
        /// counts as success.
        /// </summary>
        private static BaseResult<T> Reply<T>(string call, object request)
        {
            CloudRecorder.Record(call, request);
            var entry = CloudRecorder.Answer(call);
            var result = entry?.ToObject<BaseResult<T>>() ?? new BaseResult<T> { IsSuccess = true };
            if (entry != null && entry["IsSuccess"] == null)
            {
                result.IsSuccess = true;
            }
            if (result.IsSuccess && result.Result == null)
            {
                result.Result = Empty<T>();
            }
            return result;
        }

        /// <summary>An empty string, a new T (an empty list) or default(T).</summary>
        private static T Empty<T>()
        {
            if (typeof(T) == typeof(string))
            {
                return (T)(object)"";
            }
            return typeof(T).GetConstructor(Type.EmptyTypes) != null ? Activator.CreateInstance<T>() : default(T);
        }
    }
}
