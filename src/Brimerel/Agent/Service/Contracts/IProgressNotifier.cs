/*
 * Declares the agent's notification channel: plain, log-only and verbose messages, errors with
 * their exception and method name, and typed events for connection, configuration, acquisition and
 * cloud-unlink changes.
 */
using System;
using System.Collections.Generic;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.Util;

namespace Brimerel.Agent.Service.Contracts
{
    /// <summary>The agent's progress and status notifications (log, screen and status events).</summary>
    public interface IProgressNotifier
    {
        /// <summary>
        /// Color and detail are optional; when left out they are Normal and null.
        /// </summary>
        void RaiseNotify(string source, string message, ProgressNotifyColor color = ProgressNotifyColor.Normal, string detail = null);

        void RaiseNotifyLogOnly(string source, string message);

        void RaiseNotifyVerbose(string verboseCategory, string message);

        /// <summary>
        /// AgentEndPointListener passes its EventSource constant and nameof the failing method.
        /// </summary>
        void RaiseNotifyError(string source, Exception exception, string message, string method);

        void RaiseNotifyConnectionStatusEvent(ConnectionType connectionType, ConnectionStatus connectionStatus);

        void RaiseNotifyInstConfigChangedEvent(List<LocalInstrumentConfiguration> instrumentConfigurations);

        void RaiseNotifyAcquisitionStatusEvent(IsAcquisitionServiceConnected acquisitionServiceConnected);

        void RaiseNotifyCloudUnlinkUser();
    }
}
