using Brimerel.Agent.Service.Contracts.Models;

namespace Brimerel.Agent.Service.Contracts
{
    /// <summary>The Brimerel programs installed on this computer.</summary>
    public interface IInstalledSoftwareManager
    {
        BrimerelInstalledPrograms CollectBrimerelInstalledPrograms();
    }
}
