/*
 * Exposes the CM service status both as an enum value and as a running flag.
 */
namespace Brimerel.Agent.InstrumentConfigReporter.ChromeleonManager
{
    public interface ICMServiceClient
    {
        CMServiceStatus GetCMServiceStatus();
        bool IsCMServiceRunning { get; }
    }
}
