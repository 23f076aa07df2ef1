/*
 * Declares the buffer of instrument events waiting for the cloud: insert an event, read those not
 * yet synchronized, mark a batch synchronized, clear all.
 */
using System.Collections.Generic;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.Agent.Service.Contracts.SqLite
{
    /// <summary>Persistence of LocalBufferedMessageDal.</summary>
    public interface ILocalBufferedMessageDal
    {
        int InsertMessage(AddInstrumentEvent addInstEvent);
        List<BufferedMessage> GetNonSynchronizedMessages();
        void UpdateSynchronizedStatus(List<BufferedMessage> msgs);
        void DeleteAll();
    }
}
