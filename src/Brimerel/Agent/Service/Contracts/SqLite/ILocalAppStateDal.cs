/*
 * Declares key-based app state storage: upsert, lookup, single delete, and a bulk delete that its
 * name says spares AppStateIsInstalled.
 */
using Brimerel.Agent.Service.Model.SqliteModel;

namespace Brimerel.Agent.Service.Contracts.SqLite
{
    /// <summary>Persistence of LocalAppStateDal.</summary>
    public interface ILocalAppStateDal
    {
        int Upsert(AppStateItem item);
        AppStateItem GetByKey(string key);
        int DeleteExceptAppStateIsInstalled();
        int DeleteRowEntry(string key);
    }
}
