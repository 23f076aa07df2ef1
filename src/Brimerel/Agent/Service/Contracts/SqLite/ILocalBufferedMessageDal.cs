using System;
using System.Collections.Generic;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Adapt.BaseModel;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.Agent.Service.Contracts.SqLite
{
    /// <summary>Persistence of LocalBufferedMessageDal.</summary>
    public interface ILocalBufferedMessageDal
    {
        int InsertMessage(AddInstrumentEvent addInstEvent);
        List<Brimerel.Agent.Service.Model.SqliteModel.BufferedMessage> GetNonSynchronizedMessages();
        void UpdateSynchronizedStatus(List<Brimerel.Agent.Service.Model.SqliteModel.BufferedMessage> msgs);
        void DeleteAll();
    }
}
