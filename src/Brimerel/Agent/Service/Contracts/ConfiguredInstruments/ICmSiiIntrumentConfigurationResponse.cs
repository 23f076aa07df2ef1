namespace Brimerel.Agent.Service.Contracts.ConfiguredInstruments
{
    /// <summary>Reads the Chromeleon and SII instrument configuration and reports it.</summary>
    public interface ICmSiiIntrumentConfigurationResponse
    {
        void InitializeEvent();
    }
}
