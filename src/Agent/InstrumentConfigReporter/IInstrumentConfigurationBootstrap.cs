/*
 * Declares loading the instrument system type plus two boolean installation and configuration
 * checks.
 */
namespace Agent.InstrumentConfigReporter
{
    public interface IInstrumentConfigurationBootstrap
    {
        void LoadInstrumentSystemType();
        bool IsFoundationInstalled();
        bool IsChromeleonConfigured();
    }
}
