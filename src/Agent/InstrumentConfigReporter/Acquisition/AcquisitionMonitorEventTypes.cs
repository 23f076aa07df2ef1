/*
 * Kinds of acquisition monitor events; None comes first, so it has value zero and is the enum's
 * default.
 */
namespace Agent.InstrumentConfigReporter.Acquisition
{
    public enum AcquisitionMonitorEventTypes
    {
        None,
        ServerConnection,
        ConfigurationChanged,
        DeviceStatusChanged,
        Paused,
        Resumed,
        RunEventNotify,
        RunStateChanged,
        SequenceChanged,
        SequenceListChanged,
        ServiceStateChanged,
    }
}
