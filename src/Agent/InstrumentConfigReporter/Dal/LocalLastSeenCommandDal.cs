/*
 * Stores and reads the agent's last seen command id in a SQLite table through Dapper, using the
 * connection passed in. It also renames the older per-environment JSON file in the settings folder
 * so its contents are kept as an archive.
 */
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Dapper;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.Service.Model.Util;

namespace Agent.InstrumentConfigReporter.Dal
{
    /// <summary>
    /// Dal to save in sqlite the last reported seen CommandId by the agent
    /// v1.7.267 changed this, but keeps the archive from the previous way
    /// </summary>
    public class LocalLastSeenCommandDal: ILocalLastSeenCommandDal
    {
        private readonly SQLiteConnection _sqliteConn;

        public LocalLastSeenCommandDal(SQLiteConnection sqliteConn)
        {
            _sqliteConn = sqliteConn;
        }

        public void Save(long commandId)
        {
            var record = new LastReceivedCommand(commandId);
            // The UPDATE has no WHERE clause, so it sets CommandId on every row; on an empty table
            // it changes nothing and adds no row.
            var query = "UPDATE LastCommandReceived SET CommandId=@CommandId";
            _sqliteConn.Execute(query, record);
        }
        public LastReceivedCommand Load()
        {
            var query = "SELECT CommandId FROM LastCommandReceived ";
            // FirstOrDefault gives null when the table has no row.
            return _sqliteConn.Query<LastReceivedCommand>(query).FirstOrDefault();
        }

        /// <summary>
        /// The environment is part of the name, so each environment has its own file.
        /// </summary>
        private string LastSeenCommandFileName => $"LastSeenCommandByAgent_{AgentServiceConfiguration.TfcEnvironment}.json";

        public void ArchiveLastReceivedCommandFile()
        {
            string filePath = Path.Combine(ICAgentPaths.SettingsPath(), LastSeenCommandFileName);
            // File.Move throws an IOException if a file with the .archive suffix already exists.
            if (File.Exists(filePath))
                File.Move(filePath,filePath+".archive");

        }
    }
}
