using System.Collections.Generic;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.Agent.Service.Contracts.ConfiguredInstruments
{
    /// <summary>Sends the configured instruments and their changes to the cloud.</summary>
    public interface IUpdateInstrumentConfiguredToCloud
    {
        void UpdateInstConfigAndLogbookEntry(List<InstConfigurationChange> instConfigurationChanges);

        UpdateInstConfiguredRequest GetLatestDataFromSQLite();

        void SendToGwApi(UpdateInstConfiguredRequest data);
    }
}
