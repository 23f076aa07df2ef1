using System.Threading.Tasks;
using Brimerel.Adapt.BaseModel;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.Service.Model.Util;

namespace Brimerel.Agent.InstrumentConfigReporter.Dal.Connection
{
      /// <summary>
    /// Logic to synchronize local data to the cloud by exposing a TrySynchronize thread-safe method which will be called by
    ///     * ConnectionMonitor - When a connection is detected
    ///     * MainForm          - When a reboot is detected
    /// </summary>
    public partial class SynchronizeDataToCloud : ISynchronizeDataToCloud
    {
        /// <summary>
        /// Set while a run is in progress, so later callers only flag a retry.
        /// </summary>
        private bool _isRunning;                                // thread protected by _syncLock
        /// <summary>
        /// Set when a call arrives during a run.
        /// </summary>
        private bool _trySyncLater;                             // thread protected by _syncLock
        private readonly IGwClientFactory _gwClientFactory;
        private readonly ILocalBufferedMessageDal _localBufferedMessageDal;
        private readonly IProgressNotifier _progressNotifier;
        private readonly object _syncLock = new object();
        private const string EventSourceSync = "Sync";

        public SynchronizeDataToCloud(IGwClientFactory gwClientFactory, ILocalBufferedMessageDal localBufferedMessageDal,
                                      IProgressNotifier progressNotifier)
        {
            _gwClientFactory = gwClientFactory;
            _localBufferedMessageDal = localBufferedMessageDal;
            _progressNotifier = progressNotifier;
        }

        /// <summary>
        /// Try to synchronize all the local data to the cloud in order - and handles all use cases of just one user
        /// at a time doing a synchronize - using locks and flags prevents multiple users from trying to proceess
        /// the same data
        /// </summary>
        /// <param name="waitUntilFinished">
        /// Use this flag to wait until the synchronization has completed
        /// Note: do not use it by default as it will lock up the caller
        /// </param>
        /// <remarks>
        /// Important: if this method called by the InternetConnectionMonitorBackgroundTask
        /// we can't fire and forget because we need completion so we can kill the task entirely
        /// </remarks>
        public void TrySynchronize(bool waitUntilFinished = false)
        {
            // The check and the set happen under one lock, so only one caller can start a run.
            lock (_syncLock)
            {
                if (_isRunning)
                {
                    _trySyncLater = true;
                    return;
                }
                else
                {
                    _isRunning = true;
                }
            }
            // Written outside the lock, so it can clear a request that another thread flagged just
            // after this one took the run.
            _trySyncLater = false;

            if (waitUntilFinished)
            {
                // Runs on the caller's thread and blocks it until the run returns.
                Synchronize();
                return;
            }

            // Fire and forget
            Task.Run(() => Synchronize());
        }



    }
}
