/*
 * Opens the signature database under the agent settings folder, creating the folder, the file and
 * three tables (devices, signature packets and signature item references) when they are missing.
 * Every call returns a new open connection that the caller must close. The CREATE TABLE IF NOT
 * EXISTS statements leave existing tables and their rows untouched, so calling it repeatedly is
 * harmless.
 */
using System.Data.SQLite;
using System.IO;
using Dapper;
using Brimerel.Agent.Service.Model.Util;

namespace Brimerel.Agent.InstrumentConfigReporter.Dal.Connection
{
    /// <summary>
    /// Opens the local signature database, creating the file and its tables when they do not exist.
    /// </summary>
    public class LocalSignaturesSqLiteConnFactory : ISQLiteConnFactory
    {
        /// <summary>
        /// Static, so the file location can be read without opening a connection; the connection
        /// string below uses the same path.
        /// </summary>
        public static string GetDbFileName()
        {
            return Path.Combine(ICAgentPaths.SettingsPath(), "agent_signatures.db");
        }

        public SQLiteConnection CreateSQLiteConnection()
        {
            // Does nothing when the folder already exists. SQLite creates a missing file when it
            // opens, but not a missing folder.
            Directory.CreateDirectory(ICAgentPaths.SettingsPath());
            var cnn = new SQLiteConnection($"Data Source={GetDbFileName()}");
            cnn.Open();

            // IF NOT EXISTS keeps an existing table as it is, so a changed column list here does
            // not alter a table already in the file.
            cnn.Execute(@"CREATE TABLE IF NOT EXISTS device
              (
                 Id                   INTEGER PRIMARY KEY,
                 deviceModel          TEXT,
                 deviceType           TEXT,
                 deviceSerialNumber   TEXT,
                 deviceDescription    TEXT
              )");

            // packetId is the text primary key, so a plain insert of a packet id that is already
            // stored fails instead of adding a second row.
            cnn.Execute(@"CREATE TABLE IF NOT EXISTS signature_packet
              (
                 packetId             TEXT PRIMARY KEY,
                 deviceId             INTEGER,
                 provider             TEXT,
                 loadTime             TEXT,
                 timeStart            TEXT,
                 timeEnd              TEXT,
                 committed            INTEGER,
                 packetContent        TEXT,
                 uploadError          TEXT,
                 retries              INTEGER,
                 aborted              TEXT
              )");

            // doNotDelete is 0 when an insert leaves it out.
            cnn.Execute(@"CREATE TABLE IF NOT EXISTS signature_item_ref
              (
                 Id                   INTEGER PRIMARY KEY,
                 specification        TEXT,
                 isAbout              TEXT,
                 packetId             TEXT,
                 metricCategory       TEXT,
                 timeStart            TEXT,
                 timeEnd              TEXT,
                 timeEndYYYYMMDD      TEXT,
                 doNotDelete          INTEGER DEFAULT 0
              )");

            return cnn;
        }
    }
}
