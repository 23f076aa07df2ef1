namespace Brimerel.Agent.Service.Contracts
{
    /// <summary>Changes to the agent's stored settings (registration token, active user, instrument settings).</summary>
    public interface IICAgentSettingsManager
    {
        void SwitchActiveUser(string userName);

        void DeleteTokenOnUnregister();

        void SetInstrumentSettingsToDefault();

        void SetNoActiveUserOnUnregister();
    }
}
