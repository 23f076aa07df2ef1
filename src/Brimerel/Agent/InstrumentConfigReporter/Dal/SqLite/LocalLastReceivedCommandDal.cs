/*
 * Keeps the id of the last received command in the LastCommandReceived table. Update overwrites
 * CommandId on every row without inserting, so while the table is empty it stores nothing and
 * returns 0. Get returns the first row or null when there is none.
 */
using System.Linq;
using Dapper;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.SqliteModel;
using System.Data.SQLite;

namespace Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite
{
    public class LocalLastReceivedCommandDal : ILocalLastReceivedCommandDal
    {
        private readonly SQLiteConnection _sqliteConn;

        public LocalLastReceivedCommandDal(SQLiteConnection sqliteConn)
        {
            _sqliteConn = sqliteConn;
        }

        public int Update(LastReceivedCommand command)
        {
            var sqlCommand = $@"
            UPDATE LastCommandReceived SET CommandId=@CommandId";
            return (_sqliteConn.Execute(sqlCommand, command));
        }

        public LastReceivedCommand Get()
        {
            return _sqliteConn.Query<LastReceivedCommand>(@"SELECT CommandId FROM LastCommandReceived ").FirstOrDefault();
        }
    }
}
