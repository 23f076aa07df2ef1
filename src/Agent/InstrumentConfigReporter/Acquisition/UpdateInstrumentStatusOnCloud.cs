/*
 * Sends the instrument's current state to the cloud gateway and acts on what comes back. Each call
 * first checks that cloud connection and the almanac feature are allowed. On the first call in a
 * local development environment it waits for the gateway health check, then fills in the last seen
 * command and active user and posts the update. The Device Connect link is checked and renewed if
 * needed; if it stays down the call stops without using the gateway result. Otherwise the
 * connection status is published, and a successful result updates the dashboard and runs the
 * returned commands.
 */
using Agent.InstrumentConfigReporter.Logic;
using System;
using System.Linq;
using System.Text;
using System.Threading;
using Brimerel.Agent.DeviceConnect;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.InstrumentConfigReporter;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.ApiClient;
using Brimerel.ICSCommon.Model.Inst;

namespace Agent.InstrumentConfigReporter.Acquisition
{
    public class UpdateInstrumentStatusOnCloud : IUpdateInstrumentStatusOnCloud
    {
        private readonly IGwClientFactory _gwClientFactory;
        private readonly IDeviceConnectInstrumentState _dcInstrumentState;
        private readonly IDeviceConnectClientProviderBase _dcClientProvider;
        private readonly IAgentCommandManager _agentCommandManager;
        private readonly IAlmanacStateManager _almanacStateManager;
        private readonly IProgressNotifier _progressNotifier;
        private readonly ILocalAgentDb _localAgentDb;
        public static readonly Guid AcquireXDummySampleId = new Guid("A3840AA2-6C86-4303-B9BC-B1E408D7BF4C");
        private const string eventSource = "UpdateInstrumentStatusOnCloud";

        public UpdateInstrumentStatusOnCloud(IGwClientFactory gwClientFactory,
            IDeviceConnectInstrumentState dcInstrumentState,
            IDeviceConnectClientProviderBase dcClientProvider,
            IAgentCommandManager agentCommandManager,
            IAlmanacStateManager almanacStateManager,
            IProgressNotifier progressNotifier,
            ILocalAgentDb localAgentDb)
        {
            _gwClientFactory = gwClientFactory;
            _dcInstrumentState = dcInstrumentState;
            _dcClientProvider = dcClientProvider;
            _agentCommandManager = agentCommandManager;
            _progressNotifier = progressNotifier;
            _almanacStateManager = almanacStateManager;
            _localAgentDb = localAgentDb;
        }

        /// <summary>
        /// Cleared by the first call that gets past both feature checks, in any environment, so the
        /// local health wait happens at most once per instance.
        /// </summary>
        private bool _firstReport = true;

        /// <summary>
        ///  Sends the instrument state to the cloud gateway and processes the returned commands.
        ///  This call can take a long time if there are connectivity issues
        /// </summary>
        /// <param name="updateState"></param>
        public void SendUpdateState(UpdateInstrumentState updateState)
        {
            // instrument is not configured, don't send to server
            if (_gwClientFactory.IsCloudConnectAllowed == false)
            {
                _progressNotifier.RaiseNotifyLogOnly("Agent", $"SendUpdateState IsCloudConnectAllowed : {_gwClientFactory.IsCloudConnectAllowed}");
                return;
            }

            if (_almanacStateManager.IsAlmanacEnabled == false)
            {
                _progressNotifier.RaiseNotifyLogOnly("Agent", $"SendUpdateState IsAlmanacEnabled : {_almanacStateManager.IsAlmanacEnabled}");
                return;
            }

            TryTestCloudHealthWhenLocal();

            // update the fields on Update object
            updateState.LastCommandSeenByAgent = _localAgentDb.LocalLastSeenCommandDal?.Load().CommandId ?? 0;
            // ASCII encoding turns non-ASCII characters into '?', and the bytes are sent as Base64
            // text.
            var activeUserBytes = Encoding.ASCII.GetBytes(IcAgentSettings.Instance.ActiveSysadexUsername);
            updateState.ActiveUser = Convert.ToBase64String(activeUserBytes);
            updateState.ActiveUserPrincipalId = IcAgentSettings.Instance.ActiveSysadexPrincipalId;
            // The gateway result is kept and acted on only after the Device Connect check below.
            var apiResult = _gwClientFactory.Update(updateState);
            _progressNotifier.RaiseNotifyLogOnly("Agent", $"SendUpdateState GW Update : Success : {apiResult.IsSuccess}, error: {apiResult.ErrorDetail}");

            if (_dcClientProvider.IsConnected == false)
            {
                // Waits one second before rechecking, then renews only when a device id is known;
                // at most one renewal is tried per call.
                Thread.Sleep(1000);
                if (_dcClientProvider.IsConnected == false && string.IsNullOrWhiteSpace(_dcClientProvider.DeviceId) == false)
                {
                    _dcClientProvider.Renew(false, null);
                }
                if (_dcClientProvider.IsConnected == false)
                {
                    // set the status for grid
                    _progressNotifier.RaiseNotifyConnectionStatusEvent(ConnectionType.GWDCConnectionType, ConnectionStatus.Disconnected);
                    _progressNotifier.RaiseNotify("Agent", $"Temporarily unable to connect to Device Connect", ProgressNotifyColor.Error);
                    // Returns without processing commands even when the gateway update above
                    // succeeded.
                    return;
                }
            }

            // From here the published status reflects only the gateway result.
            _progressNotifier.RaiseNotifyConnectionStatusEvent(ConnectionType.GWDCConnectionType, apiResult.IsSuccess ? ConnectionStatus.Connected : ConnectionStatus.Disconnected);
            if (apiResult.IsSuccess)
            {
                _dcInstrumentState.UpdateDCInstrumentStateToDashboard(updateState, false);
                // Commands are processed only after the dashboard state has been updated.
                _agentCommandManager.ProcessCommands(apiResult.Result);
            }
            else if (apiResult.ErrorDetail != null && apiResult.ErrorDetail.Contains("IconTokenInvalid_ClientShouldDeleteToken"))
            {
                _progressNotifier.RaiseNotify("Agent", "Device token invalid. Either device Token is no longer valid or linked user was removed.", ProgressNotifyColor.Warning);
            }
            else if (apiResult.ErrorDetail != null && apiResult.ErrorDetail.Contains("Instrument token not authorized"))
            {
                // Errors are matched by substring of ErrorDetail; the token-invalid text is tested
                // first, so a detail containing both only shows the warning.
                _agentCommandManager.ProcessUserAccessMonitor(); // we need to fetch the UserAccess properties for the instrument user
            }
            else
            {
                // log error and initial content of final result
                _progressNotifier.RaiseNotify("Agent", "Temporarily unable to connect to API: " + Brimerel.ICSCommon.ApiClient.AdaptLinkHelper.Instance.IroncladGatewayApiUrl() +
                                                     ". ReasonPhrase:" + apiResult.ReasonPhrase + ". Error:" + apiResult.Error + ", ErrorDetail:" + apiResult.ErrorDetail, ProgressNotifyColor.Error);
            }
        }

        private void TryTestCloudHealthWhenLocal()
        {
            // Runs only on the first report and only in the local development environment.
            if (_firstReport && Brimerel.Agent.Service.Model.General.AgentServiceConfiguration.SysadexEnvironment == SysadexEnvironmentType.LocalDevelopment)
            {
                // give a chance for local service to start
                for (int i = 0; i < 6; i++)
                {
                    // Sleeps before each check, so the first report waits between 10 and 60
                    // seconds while the local service starts.
                    Thread.Sleep(10 * 1000);
                    var healthCheckResult = _gwClientFactory.GetHealthCheck();
                    if (healthCheckResult.IsSuccess)
                    {
                        break;
                    }
                }
            }
            _firstReport = false;
        }

    }
}
