/*
 * Groups the agent's local SQLite connection with one store object per kind of local data and the
 * cloud synchronizer, so callers reach all of them through one instance.
 */
using System.Data.SQLite;

namespace Brimerel.Agent.Service.Contracts.SqLite
{
    /// <summary>The agent's local database and its stores.</summary>
    public interface ILocalAgentDb
    {
        /// <summary>
        /// AgentSettingsManager builds its registration store on this connection, because
        /// ILocalAgentDb exposes no registration store property.
        /// </summary>
        SQLiteConnection SQLiteConnection { get; }
        ILocalInstrumentConfigurationDal LocalInstrumentConfigurationDal { get; }
        ILocalInstrumentConfigurationHistoryDal LocalInstrumentConfigurationHistoryDal { get; }
        ILocalInstSettingsDal InstSettingsDal { get; }
        ILocalLastSeenCommandDal LocalLastSeenCommandDal { get; }
        ILocalLinkedUserDal LinkedUserDal { get; }
        ILocalUserSettingsDal UserSettingsDal { get; }
        ISerialNumberManualDal SerialNumberManualDal { get; }
        ILocalInstalledSoftwareDal LocalInstalledSoftwareDal { get; }
        ILocalBufferedMessageDal BufferedMessageDal { get; }
        ILocalAppStateDal LocalAppStateDal { get; }
        ILocalMethodRuntimeDal MethodRuntimeDal { get; }
        ISynchronizeDataToCloud SynchronizeManager { get; }

        void InitializeInstance();
    }
}
