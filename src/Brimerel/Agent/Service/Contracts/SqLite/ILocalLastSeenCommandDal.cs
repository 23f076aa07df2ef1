/*
 * Declares saving a command id, loading it back as a LastReceivedCommand, and archiving the last
 * received command file.
 */
using Brimerel.Agent.Service.Model.SqliteModel;

namespace Brimerel.Agent.Service.Contracts.SqLite
{
    /// <summary>Persistence of LocalLastSeenCommandDal.</summary>
    public interface ILocalLastSeenCommandDal
    {
        void Save(long commandId);
        LastReceivedCommand Load();
        void ArchiveLastReceivedCommandFile();
    }
}
