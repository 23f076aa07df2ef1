/*
 * Drives instrument reporting for a host that acquires through Foundation. Setup attaches the
 * Foundation status updater to the shared status timer, starts the acquisition listener and its
 * connection handler, and runs the timer once; after that the timer keeps calling the updater.
 * Instrument queries and the connected flag come from the acquisition listener. SetChroDataReader
 * hands the raw-file reader to the real-time chromatogram monitor singleton.
 */
using System;
using System.Collections.Generic;
using Agent.InstrumentConfigReporter.Acquisition;
using Brimerel.Agent.InstrumentConfigReporter.FoundationManager;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.InstrumentConfigReporter;
using Brimerel.Agent.Service.Model.General;

namespace Agent.InstrumentConfigReporter
{
    public class FoundationConfigurationManager : InstrumentConfigReporterBase
    {
        private const string EventSource = "FoundationConfigurationManager";
        private readonly IInstrumentConfigurationReporter _instrumentConfigurationReporter;
        private readonly IAcquisitionListener _acquisitionListener;
        private readonly IInstrumentStatusTimer _instrumentStatusTimer;
        private readonly IProgressNotifier _progressNotifier;
        private readonly IRawfileChroDataReader _rawfileChroDataReader;
        private readonly IFoundationUpdateInstrumetStatusOnCloud _foundationUpdateInstrumetStatusOnCloud;

        public FoundationConfigurationManager(IInstrumentConfigurationReporter instrumentConfigurationReporter, IAcquisitionListener acquisitionListener, 
            IInstrumentStatusTimer instrumentStatusTimer, IProgressNotifier progressNotifier, IRawfileChroDataReader rawfileChroDataReader, 
            IFoundationUpdateInstrumetStatusOnCloud foundationUpdateInstrumetStatusOnCloud)
        {
            _instrumentConfigurationReporter = instrumentConfigurationReporter;
            _acquisitionListener = acquisitionListener;
            _instrumentStatusTimer = instrumentStatusTimer;
            _rawfileChroDataReader = rawfileChroDataReader;
            _progressNotifier = progressNotifier;
            _foundationUpdateInstrumetStatusOnCloud = foundationUpdateInstrumetStatusOnCloud;
        }

        public override void InitializeInstrumentConfigurationSystems()
        {
            // The handler is attached before anything can trigger the timer, so the TriggerNow
            // call below reaches it.
            _instrumentStatusTimer.OnInstrumentStatusTimerTrigger += (sender, args) =>
            {
                _foundationUpdateInstrumetStatusOnCloud.UpdateDeviceStatusAndAcqDetail();
            };

            // The timer is ready and the listener holds its acquisition client before the
            // connection check, which then waits for the first connection and reports the
            // configured instruments on it.
            _instrumentStatusTimer.Initialize();
            _acquisitionListener.InitializeAsync();
            _instrumentConfigurationReporter.InitializeHandlerForAcqServerConnection();
            // Runs the attached Foundation update once immediately.
            _instrumentStatusTimer.TriggerNow();
            _progressNotifier.RaiseNotifyLogOnly(EventSource, "OnInstrumentStatusTimerTrigger initialized from Foundation");
        }

        /// <summary>
        /// Sends status first and then reports the configured instruments again, so a direct call
        /// does more than the timer handler, which only sends status.
        /// </summary>
        public override void UpdateDeviceStatusAndAcqDetail()
        {
            _foundationUpdateInstrumetStatusOnCloud.UpdateDeviceStatusAndAcqDetail();
            _instrumentConfigurationReporter.ReportConfiguredFromStartup();
        }

        public override List<LocalInstrumentConfiguration> QueryConfiguredInstruments()
        {
            // Asks the acquisition listener rather than the local database that the Chromeleon
            // manager reads.
            return _acquisitionListener.QueryConfiguredInstruments();
        }

        public override bool IsInstrumentServiceSystemConnected()
        {
            return _acquisitionListener.IsConnected;
        }

        public override void SetChroDataReader()
        {
            try
            {
                // A throw here is logged by its message only and is not rethrown.
                RealTimeChroMonitor.Instance.SetChroDataReader(_rawfileChroDataReader);
            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotifyLogOnly(EventSource, " Exception during setting of ChroDataReader: " + ex.Message);
            }
        }
    }
}
