/*
 * Connection states; None is fixed at zero, the default value.
 */
namespace Agent.InstrumentConfigReporter.Acquisition
{
    public enum ServerConnectionType
    {
        None = 0,
        Disconnected,
        Connected,
    }
}
