namespace Brimerel.Agent.Service.Contracts.ConfiguredInstruments
{
    /// <summary>Reads the Chromeleon and SII instrument configuration and reports it.</summary>
    public interface ICmSiiIntrumentConfigurationResponse
    {
        void InitializeEvent();

        /// <summary>Ends the Chromeleon monitor process when the agent stops.</summary>
        void KillChromeleonProcess();
    }
}
