namespace Brimerel.Agent.Service.Contracts
{
    /// <summary>The agent's service manifest file, which tells local programs the agent's endpoints.</summary>
    public interface IAgentServiceManifestDal
    {
        void Save();

        void Delete();
    }
}
