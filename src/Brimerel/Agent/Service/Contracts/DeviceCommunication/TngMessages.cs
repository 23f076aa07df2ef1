/*
 * Holds the plain bodies exchanged with the TNG service, plus the record of a registration that
 * waits until TNG is alive.
 */
namespace Brimerel.Agent.Service.Contracts.DeviceCommunication
{
    // Bodies of the TNG routes system/information, system/client/registration/* and system/maintenance/service_bundle.

    public class SystemInformationTNG
    {
        public string SoftwareVersion { get; set; }
    }

    public class RegisterTNGRequest
    {
        public DeviceCommunicationEventType EventType { get; set; }
        public string EndPoint { get; set; }
    }

    public class RegisterTNGResponse
    {
        public string Message { get; set; }
    }

    public class TngOutputDirectory
    {
        /// <summary>
        /// Matches GenerateServiceBundle's outputDirPath and requestTargetDay arguments; both are
        /// strings, so the date keeps whatever format the caller passes.
        /// </summary>
        public string outputDirectory { get; set; }
        public string targetDate { get; set; }
    }

    /// <summary>A registration kept until TNG is alive.</summary>
    public class RegisteredEvents
    {
        /// <summary>
        /// Pairs the event type with the topic, so the registration can be made again with the same
        /// Register arguments.
        /// </summary>
        public DeviceCommunicationEventType DeviceCommunicationEventType { get; set; }
        public string Topic { get; set; }
    }
}
