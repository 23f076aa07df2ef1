using System;
using System.Collections.Generic;
using Brimerel.Adapt.BaseModel;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.Agent.InstrumentConfigReporter.Dal.Connection
{
    public partial class SynchronizeDataToCloud
    {
        /// <summary>
        /// Sends the buffered logbook messages to the cloud in the order they were stored and marks
        /// each one sent; a message the cloud refuses is marked with its error. When the cloud
        /// cannot be reached the remaining messages stay buffered for the next run.
        /// </summary>
        private void Synchronize()
        {
            try
            {
                if (_gwClientFactory.IsCloudConnectAllowed)
                {
                    var sent = new List<BufferedMessage>();
                    foreach (var msg in _localBufferedMessageDal.GetNonSynchronizedMessages())
                    {
                        var result = _gwClientFactory.AddInstrumentEvent(JsonSerializeHelper.Deserialize<AddInstrumentEvent>(msg.SerializedObj));
                        if (!result.IsSuccess && result.Exception != null)
                        {
                            break;
                        }
                        msg.SyncError = result.IsSuccess ? null : result.Error;
                        sent.Add(msg);
                    }
                    _localBufferedMessageDal.UpdateSynchronizedStatus(sent);
                }
            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotifyError(EventSourceSync, ex, "Unable to synchronize buffered messages", nameof(Synchronize));
            }

            bool runAgain;
            lock (_syncLock)
            {
                _isRunning = false;
                runAgain = _trySyncLater;
            }
            if (runAgain)
            {
                TrySynchronize();
            }
        }
    }
}
