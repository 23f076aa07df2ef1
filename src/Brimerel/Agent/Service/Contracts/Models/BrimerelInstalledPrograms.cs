using System.Collections.Generic;
using Brimerel.Agent.Service.Model.SqliteModel;

namespace Brimerel.Agent.Service.Contracts.Models
{
    /// <summary>The Brimerel programs found installed on this computer.</summary>
    public class BrimerelInstalledPrograms
    {
        public List<LocalInstalledSoftware> InstalledBrimerelPrograms { get; set; } = new List<LocalInstalledSoftware>();
    }
}
