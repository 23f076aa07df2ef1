using Brimerel.Adapt.BaseModel;
using Brimerel.Adapt.BaseModel.DataImport.Types;
using Brimerel.ICSCommon.Model.Inst;
using Brimerel.ICSCommon.Model.Security;

namespace Brimerel.Agent.Service.Contracts
{
    /// <summary>The agent's client of the cloud gateway.</summary>
    public interface IGwClientFactory
    {
        /// <summary>False while the agent may not talk to the cloud (e.g. not registered).</summary>
        bool IsCloudConnectAllowed { get; }

        BaseResult<string> GetHealthCheck();

        BaseResult<UpdateInstrumentStateResponse> Update(UpdateInstrumentState updateState);

        BaseResult<UpdateInstConfiguredResult> UpdateConfiguredInstruments(UpdateInstConfiguredRequest request);

        BaseResult<InstSecurityAdapt> Security_ListInstrumentUsersFromCloud(AdaptUserNameInstrumentToken instrumentToken);

        /// <summary>Exchanges a legacy icon token; the result carries the new MasterToken.</summary>
        BaseResult<AdaptUserNameInstrumentToken> MigrateIconTokenToAdapt(MigrateInstrumentToken migrateInstrumentToken);

        /// <summary>Sends one instrument logbook event (a buffered message) to the cloud.</summary>
        BaseResult<string> AddInstrumentEvent(AddInstrumentEvent instrumentEvent);
    }
}
