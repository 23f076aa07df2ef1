/*
 * Sends a Chromeleon host's instrument state to the cloud and raises connection-status events for
 * the gateway and the Chromeleon service. A chain of guards returns early when Chromeleon is not
 * installed, cloud connection is not allowed, an agent update is running, or no token is stored.
 * Only the missing-token case raises a failed gateway event. After sending, the method reads the
 * service status and raises a connected or failed event for it.
 */
using System;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.InstrumentConfigReporter;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.Agent.InstrumentConfigReporter.ChromeleonManager
{
    public class CmUpdateInstrumentStatusOnCloud : ICmUpdateInstrumentStatusOnCloud
    {
        private const string EventSource = "CmUpdateInstrumentStatusOnCloud";
        private readonly ICMServiceClient _iCMServiceClient;
        private readonly IProgressNotifier _progressNotifier;
        private readonly IGwClientFactory _gwClientFactory;
        private readonly IUpdateInstrumentStatusOnCloud _updateInstrumentStatusOnCloud;
        private readonly IAlmanacStateManager _almanacStateManager;

        public CmUpdateInstrumentStatusOnCloud(ICMServiceClient iCMServiceClient, IGwClientFactory gwClientFactory, IProgressNotifier progressNotifier,
            IUpdateInstrumentStatusOnCloud updateInstrumentStatusOnCloud, IAlmanacStateManager almanacStateManager)
        {
            _iCMServiceClient = iCMServiceClient;
            _gwClientFactory = gwClientFactory;
            _almanacStateManager = almanacStateManager;
            _progressNotifier = progressNotifier;
            _updateInstrumentStatusOnCloud = updateInstrumentStatusOnCloud;
        }

        /// <summary>
        /// Any exception is logged by its message and swallowed, so a timer handler calling this
        /// never sees it. A throw in SendUpdateState also skips the service event below.
        /// </summary>
        public void UpdateDeviceStatusAndAcqDetail()
        {
            try
            {
                _progressNotifier.RaiseNotifyLogOnly(EventSource, "CmUpdateDeviceStatusAndAcqDetail called for CM");
                if (!ICAgentSettingsInstance.IsChromeleonInstalled)
                {
                    _progressNotifier.RaiseNotifyLogOnly(EventSource, $"CmUpdateDeviceStatusAndAcqDetail : IsFoundationInstalled - {ICAgentSettingsInstance.IsFoundationInstalled}");
                    return;
                }

                if (!_gwClientFactory.IsCloudConnectAllowed)
                {
                    _progressNotifier.RaiseNotifyLogOnly(EventSource, $"CmUpdateDeviceStatusAndAcqDetail : IsCloudConnectAllowed - {_gwClientFactory.IsCloudConnectAllowed}");
                    return;
                }

                if (IAConstants.IsAgentUpdateInProgress)
                {
                    _progressNotifier.RaiseNotify("Agent", $"Agent update is in progress, skipping reporting status to cloud", ProgressNotifyColor.Magenta);
                    _progressNotifier.RaiseNotifyLogOnly("Agent", $"UpdateDeviceStatusAndAcqDetail : IsAgentUpdateInProgress - {IAConstants.IsAgentUpdateInProgress}");
                    return;
                }

                // Without a token the gateway connection is reported as failed and nothing is
                // sent.
                if (!ICAgentSettingsInstance.HasToken())
                {
                    _progressNotifier.RaiseNotifyConnectionStatusEvent(ConnectionType.AgentGatewayConnection, ConnectionStatus.Failed);
                    return;
                }

                // The state is sent before the service check, so it goes out even when the
                // Chromeleon service is not running.
                _updateInstrumentStatusOnCloud.SendUpdateState(new UpdateInstrumentState());
                _progressNotifier.RaiseNotifyLogOnly(EventSource, "UpdateDeviceStatusAndAcqDetail :Call to SendUpdateState in CM");

                // Reads the status directly, so any status other than Running, including Starting,
                // is reported as failed.
                if (_iCMServiceClient.GetCMServiceStatus() == CMServiceStatus.Running)
                {
                    _progressNotifier.RaiseNotifyConnectionStatusEvent(ConnectionType.SCSAgentConnection, ConnectionStatus.Connected);
                    _progressNotifier.RaiseNotify(EventSource, "Chromeleon Service Connected");
                }
                else
                {
                    _progressNotifier.RaiseNotifyConnectionStatusEvent(ConnectionType.SCSAgentConnection, ConnectionStatus.Failed);
                    _progressNotifier.RaiseNotify(EventSource, "Chromeleon Service Not Connected");
                }
            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotifyLogOnly(EventSource, "UpdateDeviceStatusAndAcqDetail Exception Thrown: " + ex.Message);
            }
        }
    }
}
