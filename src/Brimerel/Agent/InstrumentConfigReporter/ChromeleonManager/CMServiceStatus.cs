/*
 * Service states; Starting comes first, so it is the zero default.
 */
namespace Brimerel.Agent.InstrumentConfigReporter.ChromeleonManager
{
    public enum CMServiceStatus
    {
        Starting,
        Running,
        Paused,
        StopPending,
        Stopped,
        Unknown
    }
}
