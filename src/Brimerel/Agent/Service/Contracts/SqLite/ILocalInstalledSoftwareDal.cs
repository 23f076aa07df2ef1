using System.Collections.Generic;
using Brimerel.Agent.Service.Model.SqliteModel;

namespace Brimerel.Agent.Service.Contracts.SqLite
{
    /// <summary>Persistence of LocalInstalledSoftwareDal.</summary>
    public interface ILocalInstalledSoftwareDal
    {
        int DeleteAll();
        int ReplaceAll(List<Brimerel.Agent.Service.Model.SqliteModel.LocalInstalledSoftware> localInstalledSoftware);
        List<Brimerel.Agent.Service.Model.SqliteModel.LocalInstalledSoftware> Get();
    }
}
