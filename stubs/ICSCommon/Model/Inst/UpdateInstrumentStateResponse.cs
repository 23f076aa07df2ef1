// Stand-in for the cloud platform's shared model library (Brimerel.ICSCommon); see README.md.
using System;
using System.Collections.Generic;

namespace Brimerel.ICSCommon.Model.Inst
{
    /// <summary>The gateway's answer to a status update: the commands queued for the instrument.</summary>
    public class UpdateInstrumentStateResponse
    {
        public List<InstCommandMessage> InstCommandMessages { get; set; }
    }

    public class InstCommandMessage
    {
        public InstCommandMessageId Id { get; set; }
        public InstCommand InstCommand { get; set; }
    }

    public class InstCommandMessageId
    {
        public long MessageId { get; set; }
    }

    /// <summary>A remote command, requested by a cloud user at a Unix time (seconds, UTC).</summary>
    public class InstCommand
    {
        public CommandType Type { get; set; }
        public InstCommandData Data { get; set; }
        public string RequestedBy { get; set; }
        public string RequestedByPrincipalId { get; set; }
        public long RequestedTime { get; set; }
    }

    /// <summary>The arguments of a command: an acquisition command or a service bundle request.</summary>
    public class InstCommandData
    {
        public AcquisitionCommand? AcquisitionCommand { get; set; }
        public ServiceBundleRequest ServiceBundleRequest { get; set; }

        /// <summary>A short text naming the command, for messages to the operator.</summary>
        public string SummaryDisplay()
        {
            if (ServiceBundleRequest != null)
            {
                return "Upload Service Bundle";
            }
            if (AcquisitionCommand.HasValue)
            {
                return "Acquisition " + AcquisitionCommand.Value;
            }
            return "Command";
        }
    }

    public class ServiceBundleRequest
    {
        public DateTime? RequestTargetDay { get; set; }
        public bool Is1SSignature { get; set; }
        public string SignatureBroadcastQueueId { get; set; }
        public bool Testing_ThrowException { get; set; }
        public bool Testing_ThrowTngWarning { get; set; }
        public bool Testing_ThrowQEWarning { get; set; }
        public bool Testing_ThrowSiiWarning { get; set; }
    }

    public enum CommandType
    {
        CommandNone = 0,
        Acquisition = 1,
        ServiceBundleRequest = 2,
        UserAccess = 3
    }

    public enum AcquisitionCommand
    {
        Pause = 1,
        Resume = 2,
        Stop = 3
    }
}
