/*
 * Declares a single parameterless call returning Tng device information as a string.
 */
namespace Agent.InstrumentConfigReporter
{
    public interface ITngConfigurationBootstrap
    {
        string LoadTngDeviceInfo();
    }
}
