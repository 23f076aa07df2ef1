/*
 * Declares a single factory method returning a System.Data.SQLite connection.
 */
using System.Data.SQLite;

namespace Brimerel.Agent.InstrumentConfigReporter.Dal.Connection
{
    public interface ISQLiteConnFactory
    {
        SQLiteConnection CreateSQLiteConnection();
    }
}
