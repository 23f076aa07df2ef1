/*
 * Outbox of messages in BufferedMessage2 that are waiting to be synchronized to the cloud.
 * Instrument-registration events are stored as JSON rows flagged unsynchronized.
 * GetNonSynchronizedMessages reads those rows back, and UpdateSynchronizedStatus flags the given
 * rows as synchronized by their LocalId.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using Dapper;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Adapt.BaseModel;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite
{
    public class LocalBufferedMessageDal : ILocalBufferedMessageDal
    {
        private readonly SQLiteConnection _sqliteConn;

        public LocalBufferedMessageDal(SQLiteConnection sqliteConn)
        {
            this._sqliteConn = sqliteConn;
        }

        public int InsertMessage(AddInstrumentEvent addInstEvent)
        {
            // Wraps the event as a schema version 3 registration message; LocalId is assigned by
            // the private overload.
            var msg = new Brimerel.Agent.Service.Model.SqliteModel.BufferedMessage()
            {
                IsSynchronizedToCloud = false,
                LocalId = null,
                MessageType = BufferedMessageType.InstrumentRegistrationMsg,
                SerializedObj = JsonSerializeHelper.Serialize(addInstEvent),
                ObjSchemaVersion = 3
            };
            return InsertMessage(msg);
        }

        private int InsertMessage(Brimerel.Agent.Service.Model.SqliteModel.BufferedMessage msg)
        {
            // A fresh GUID per message is the key that UpdateSynchronizedStatus later matches on.
            msg.LocalId = Guid.NewGuid().ToString();
            // last_insert_rowid() runs in the same command, so the result is the new row's SQLite
            // rowid, not an affected-row count.
            return _sqliteConn.Query<int>(@"INSERT INTO BufferedMessage2
            ( LocalId, MessageType, SerializedObj, ObjSchemaVersion,IsSynchronizedToCloud) VALUES 
            (@LocalId,@MessageType,@SerializedObj,@ObjSchemaVersion,@IsSynchronizedToCloud);
            select last_insert_rowid()", msg).First();
        }

        public List<Brimerel.Agent.Service.Model.SqliteModel.BufferedMessage> GetNonSynchronizedMessages()
        {
            return _sqliteConn.Query<Brimerel.Agent.Service.Model.SqliteModel.BufferedMessage>(@"SELECT * FROM BufferedMessage2
                   WHERE IsSynchronizedToCloud = 0").ToList();
        }

        public void UpdateSynchronizedStatus(List<Brimerel.Agent.Service.Model.SqliteModel.BufferedMessage> msgs)
        {
   
            // Dapper runs this statement once per list element. Each matched row is flagged
            // synchronized and stores that message's SyncError, so a row with a recorded error is
            // still flagged, and an empty list updates nothing.
            _sqliteConn.Execute(@"UPDATE BufferedMessage2 SET IsSynchronizedToCloud=1 ,SyncError=@SyncError
                    WHERE LocalId=@LocalId", msgs);
        }

        public void DeleteAll()
        {
            _sqliteConn.Execute("DELETE FROM BufferedMessage2");
        }
    }
}
