/*
 * Runs the agent's instrument-reporting setup for a host with Chromeleon, along with its status,
 * connection and instrument queries. InitializeInstrumentConfigurationSystems has to run first. It
 * prepares the Chromeleon watchers and configuration, attaches one status-update handler to the
 * shared instrument status timer, and then fires the timer once. Which handler it attaches depends
 * on whether Foundation is also installed. When Foundation is installed, status goes through the
 * Foundation updater and the acquisition listener, and a direct UpdateDeviceStatusAndAcqDetail
 * call does nothing. Configured instruments are read from the local database, and the connected
 * flag comes from the Chromeleon service client.
 */
using System;
using System.Collections.Generic;
using Agent.InstrumentConfigReporter.Chromeleon_SII;
using Brimerel.Agent.InstrumentConfigReporter.ChromeleonManager;
using Brimerel.Agent.InstrumentConfigReporter.FoundationManager;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.ConfiguredInstruments;
using Brimerel.Agent.Service.Contracts.InstrumentConfigReporter;
using Brimerel.Agent.Service.Contracts.Logic;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.Util;

namespace Agent.InstrumentConfigReporter
{
    public class CmConfigurationManager : InstrumentConfigReporterBase
    {
        /// <summary>
        /// Source tag that every log line raised by this class carries.
        /// </summary>
        private const string EventSource = "CmConfigurationManager";
        private readonly ICmUpdateInstrumentStatusOnCloud _cmUpdateInstrumentStatusOnCloud;
        private readonly ICmSiiIntrumentConfigurationResponse _cmSiiIntrumentConfigurationResponse;
        private readonly IChromeleonAccessorSignature _chromeleonAccessorSignature;
        private readonly ICMConfigurationManager _iCMConfigurationManager;
        private readonly ICMServiceClient _iCMServiceClient;
        private readonly IProgressNotifier _progressNotifier;
        private readonly IInstrumentConfigurationReporter _instrumentConfigurationReporter;
        private readonly IUpdateInstrumentStatusOnCloud _updateInstrumentStatusOnCloud;
        private readonly IAcquisitionListener _acquisitionListener;
        private readonly IInstrumentStatusTimer _instrumentStatusTimer;
        private readonly IFoundationUpdateInstrumetStatusOnCloud _foundationUpdateInstrumetStatusOnCloud;
        private readonly ILocalAgentDb _localAgentDb;

        public CmConfigurationManager(ICmSiiIntrumentConfigurationResponse cmSiiIntrumentConfigurationResponse,
            IChromeleonAccessorSignature chromeleonAccessorSignature,
            ICmUpdateInstrumentStatusOnCloud cmUpdateInstrumentStatusOnCloud, ICMConfigurationManager iCMConfigurationManager, ICMServiceClient iCMServiceClient, IProgressNotifier progressNotifier, 
            IInstrumentConfigurationReporter instrumentConfigurationReporter, IUpdateInstrumentStatusOnCloud updateInstrumentStatusOnCloud, IAcquisitionListener acquisitionListener, IInstrumentStatusTimer instrumentStatusTimer,
            IFoundationUpdateInstrumetStatusOnCloud foundationUpdateInstrumetStatusOnCloud, ILocalAgentDb localAgentDb)
        {
            _cmUpdateInstrumentStatusOnCloud = cmUpdateInstrumentStatusOnCloud;
            _cmSiiIntrumentConfigurationResponse = cmSiiIntrumentConfigurationResponse;
            _chromeleonAccessorSignature = chromeleonAccessorSignature;
            _iCMConfigurationManager = iCMConfigurationManager;
            _iCMServiceClient = iCMServiceClient;
            _progressNotifier = progressNotifier;
            _instrumentConfigurationReporter = instrumentConfigurationReporter;
            _updateInstrumentStatusOnCloud = updateInstrumentStatusOnCloud;
            _acquisitionListener = acquisitionListener;
            _instrumentStatusTimer = instrumentStatusTimer;
            _foundationUpdateInstrumetStatusOnCloud = foundationUpdateInstrumetStatusOnCloud;
            _localAgentDb = localAgentDb;
        }

        public override void InitializeInstrumentConfigurationSystems()
        {
            // The Chromeleon detection, event hookup, watcher and configuration load run on every
            // host, before the Foundation check below.
            _iCMConfigurationManager.DetectInstalledSystems();
            _cmSiiIntrumentConfigurationResponse.InitializeEvent();
            _chromeleonAccessorSignature.InitializeSiiCmWatcher();
            _chromeleonAccessorSignature.LoadConfiguration();

            // The timer is initialized before any handler is attached, in both branches.
            _instrumentStatusTimer.Initialize();
            // Exactly one of the two handlers is attached: the Foundation updater when Foundation
            // is installed, otherwise the Chromeleon updater.
            if (ICAgentSettingsInstance.IsFoundationInstalled)
            {
                _progressNotifier.RaiseNotifyLogOnly(EventSource, "Initiating timer for Foundation");
                // The handler is subscribed before TriggerNow, so the immediate trigger already
                // reaches it.
                _instrumentStatusTimer.OnInstrumentStatusTimerTrigger += (sender, args) =>
                {
                    _foundationUpdateInstrumetStatusOnCloud.UpdateDeviceStatusAndAcqDetail();
                };

                // The listener holds its acquisition client before the connection check, which
                // then waits for the first connection and reports the configured instruments on it.
                _acquisitionListener.InitializeAsync();
                _instrumentConfigurationReporter.InitializeHandlerForAcqServerConnection();
            }

            else
            {
                _progressNotifier.RaiseNotifyLogOnly(EventSource, "Initiating timer for CM");
                _instrumentStatusTimer.OnInstrumentStatusTimerTrigger += (sender, args) =>
                {
                    _cmUpdateInstrumentStatusOnCloud.UpdateDeviceStatusAndAcqDetail();
                };
            }

            _progressNotifier.RaiseNotifyLogOnly(EventSource, "OnInstrumentStatusTimerTrigger initialized from CM");
            // In the Chromeleon branch too, the handler is already attached at this point, so this
            // immediate run reaches whichever updater was chosen.
            _instrumentStatusTimer.TriggerNow();
        }

        /// <summary>
        /// Does nothing when Foundation is installed, because the timer then drives the Foundation
        /// updater instead. Otherwise it runs the same Chromeleon update that the timer handler
        /// runs.
        /// </summary>
        public override void UpdateDeviceStatusAndAcqDetail()
        {
            if (!ICAgentSettingsInstance.IsFoundationInstalled)
            {
                _cmUpdateInstrumentStatusOnCloud.UpdateDeviceStatusAndAcqDetail();
            }
        }

        /// <summary>
        /// The configured instruments are those the last configuration scan stored.
        /// </summary>
        public override List<LocalInstrumentConfiguration> QueryConfiguredInstruments()
        {
            // Reads stored rows only; nothing here queries Chromeleon live.
            return _localAgentDb.LocalInstrumentConfigurationDal.Get();
        }

        public override bool IsInstrumentServiceSystemConnected()
        {
            // With CMServiceClient, each read checks the service state anew, and only Running
            // gives true, so a starting or paused service counts as not connected.
            return _iCMServiceClient.IsCMServiceRunning;
        }

        public override void SetChroDataReader()
        {
            try
            {
                // No reader is set for Chromeleon; the call only writes a log line, so the catch
                // matters only if logging itself throws.
                _progressNotifier.RaiseNotifyLogOnly(EventSource, "CM Doesnot support ChroDataReader");
            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotifyLogOnly(EventSource, " Exception during setting of ChroDataReader: " + ex.Message);
            }
        }
    }
}
