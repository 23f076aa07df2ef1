/*
 * Holds the agent's single local SQLite connection and one data-access store per local table, all
 * built on that connection by InitializeInstance. The constructor only stores the cloud client
 * factory and the notifier. Every property stays null until InitializeInstance runs, so it must be
 * called before any store is used, as Program's Start and Register do. The buffered-message store
 * is also handed to the synchronizer that sends buffered messages to the cloud. Dispose closes the
 * shared connection, which ends every store at once.
 */
using System;
using System.Data.SQLite;
using Agent.InstrumentConfigReporter.Dal;
using Brimerel.Agent.InstrumentConfigReporter.Dal.Connection;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.SqLite;

namespace Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite
{
    /// <summary>
    /// Provides the agent's local database: one connection and the stores that work on it.
    /// </summary>
    public class LocalAgentDb : ILocalAgentDb, IDisposable
    {
        /// <summary>
        /// Both fields are kept only to pass to SynchronizeDataToCloud in InitializeInstance.
        /// </summary>
        private readonly IGwClientFactory _gwClientFactory;
        private readonly IProgressNotifier _progressNotifier;

        public LocalAgentDb(IGwClientFactory gwClientFactory, IProgressNotifier progressNotifier)
        {
            _gwClientFactory = gwClientFactory;
            _progressNotifier = progressNotifier;
        }

        /// <summary>
        /// Shared by every store below; the private setter means only InitializeInstance assigns
        /// it.
        /// </summary>
        public SQLiteConnection SQLiteConnection { get; private set; }
        public ILocalInstrumentConfigurationDal LocalInstrumentConfigurationDal { get; private set; }
        public ILocalInstrumentConfigurationHistoryDal LocalInstrumentConfigurationHistoryDal { get; private set; }
        public ILocalInstSettingsDal InstSettingsDal { get; private set; }
        public ILocalLastSeenCommandDal LocalLastSeenCommandDal { get; private set; }
        public ILocalLinkedUserDal LinkedUserDal { get; private set; }
        public ILocalUserSettingsDal UserSettingsDal { get; private set; }
        public ISerialNumberManualDal SerialNumberManualDal { get; private set; }
        public ILocalInstalledSoftwareDal LocalInstalledSoftwareDal { get; private set; }
        public ILocalBufferedMessageDal BufferedMessageDal { get; private set; }
        public ILocalAppStateDal LocalAppStateDal { get; private set; }
        public ILocalMethodRuntimeDal MethodRuntimeDal { get; private set; }
        public ISynchronizeDataToCloud SynchronizeManager { get; private set; }

        /// <summary>
        /// Opens the database (creating and upgrading its schema) and creates each store on it.
        /// </summary>
        public void InitializeInstance()
        {
            // The connection is opened first because each store below takes it in its constructor.
            SQLiteConnection = new SQLiteConnFactory().CreateSQLiteConnection();
            LocalInstrumentConfigurationDal = new LocalInstrumentConfigurationDal(SQLiteConnection);
            LocalInstrumentConfigurationHistoryDal = new LocalInstrumentConfigurationHistoryDal(SQLiteConnection);
            InstSettingsDal = new LocalInstSettingsDal(SQLiteConnection);
            LocalLastSeenCommandDal = new LocalLastSeenCommandDal(SQLiteConnection);
            LinkedUserDal = new LocalLinkedUserDal(SQLiteConnection);
            UserSettingsDal = new LocalUserSettingsDal(SQLiteConnection);
            SerialNumberManualDal = new LocalSerialNumberManualDal(SQLiteConnection);
            LocalInstalledSoftwareDal = new LocalInstalledSoftwareDal(SQLiteConnection);
            BufferedMessageDal = new LocalBufferedMessageDal(SQLiteConnection);
            LocalAppStateDal = new LocalAppStateDal(SQLiteConnection);
            MethodRuntimeDal = new LocalMethodRuntimeDal(SQLiteConnection);
            // Created last because it needs BufferedMessageDal, which is built just above.
            SynchronizeManager = new SynchronizeDataToCloud(_gwClientFactory, BufferedMessageDal, _progressNotifier);
        }

        public void Dispose()
        {
            // The null-conditional covers Dispose before InitializeInstance, when no connection
            // was opened.
            SQLiteConnection?.Close();
        }
    }
}
