/*
 * Declares the stored installed-software list: read it, clear it, or replace it all at once with a
 * new list.
 */
using System.Collections.Generic;
using Brimerel.Agent.Service.Model.SqliteModel;

namespace Brimerel.Agent.Service.Contracts.SqLite
{
    /// <summary>Persistence of LocalInstalledSoftwareDal.</summary>
    public interface ILocalInstalledSoftwareDal
    {
        int DeleteAll();
        int ReplaceAll(List<LocalInstalledSoftware> localInstalledSoftware);
        List<LocalInstalledSoftware> Get();
    }
}
