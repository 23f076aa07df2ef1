/*
 * Builds one status record for the local mass spectrometer and sends it to the dashboard status
 * service. UpdateDCInstrumentStateToDashboard starts from the agent settings and the well-known
 * configured mass spec. A non-null run update then fills in status, times and queue progress;
 * without one, the offline flag may set the status instead. Last, a disabled almanac overrides
 * everything. The module-name list is only read from the acquisition client while that client
 * reports a connection.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using Brimerel.Agent.Service.Contracts;
using Brimerel.ICSCommon.Model.Inst;
using Brimerel.ICSCommon.Model.Base;
using Brimerel.Agent.Service.Contracts.DeviceConnect;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.Util;
using BrimerelFisher.Foundation.Acquisition;
using Brimerel.Agent.Service.Contracts.ConfiguredInstruments;

namespace Agent.InstrumentConfigReporter.Acquisition
{
    public class DeviceConnectInstrumentState : IDeviceConnectInstrumentState
    {
        private readonly IKnownConfiguredManager _knownConfiguredManager;
        private readonly IDashboardInstrumentStatusWebInternal _instrumentStatusManagerWebDc;
        /// <summary>
        /// Obtained once in the constructor and reused for both the connection check and the
        /// device-status query.
        /// </summary>
        private AcquisitionServiceClient _acquisitionClient;
        private readonly IAlmanacStateManager _almanacStateManager;

        public DeviceConnectInstrumentState(IKnownConfiguredManager knownConfiguredManager, IDashboardInstrumentStatusWebInternal instrumentStatusManagerWebDc, IAlmanacStateManager almanacStateManager)
        {
            _acquisitionClient = AcquisitionServiceClient.GetInstance();
            _instrumentStatusManagerWebDc = instrumentStatusManagerWebDc;
            _knownConfiguredManager = knownConfiguredManager;
            _almanacStateManager = almanacStateManager;
        }

        /// <summary>
        /// Later steps overwrite earlier ones, so the almanac-disabled state wins, then run-update
        /// data, then the offline flag. The flag only applies when updateState is null, so a
        /// non-null updateState with isInstrumentStatusOffline true ignores it.
        /// </summary>
        public void UpdateDCInstrumentStateToDashboard(UpdateInstrumentState updateState, bool isInstrumentStatusOffline = false)
        {
            var wellKnownConfiguredMassSpec = _knownConfiguredManager.GetWellKnownConfiguredMassSpec();
            // These are defaults; the branches below may replace status, operator, times, queue
            // and configuration before the record is sent.
            InstrumentStateForDeviceConnect dcInstrumentState = new InstrumentStateForDeviceConnect
            {
                deviceId = ICAgentSettingsInstance.Token?.DeviceId,
                instrumentName = ICAgentSettingsInstance.Token?.InstrumentName,
                description = "Mass Spectrometer",
                serialNumber = wellKnownConfiguredMassSpec.EffectiveMSSerialNumber,
                lastStatusUpdateTimestamp = DateTime.UtcNow.Ticks,
                currentOperator = ICAgentSettingsInstance.ActiveTfcUsername,
                instrumentConfiguration = _acquisitionClient.IsConnected ? GetConfiguredInstrumentsModuleName(wellKnownConfiguredMassSpec) : null,
            };

            if (updateState != null)
            {
                // The duration is multiplied by 60 and converted to long, so 12 becomes 720. A
                // null anywhere along the property chain yields 0.
                dcInstrumentState.remainingTime = (long)(updateState?.UpdateRuntimeEstimate?.RuntimeEstimate?.RemainingExpectedDuration * 60 ?? 0); //UpdateRuntimeEstimate.RuntimeEstimate.RemainingExpectedDuration => min
                dcInstrumentState.totalTime = (long)(updateState?.UpdateRuntimeEstimate?.RuntimeEstimate?.ExpectedDuration * 60 ?? 0); //UpdateRuntimeEstimate.RuntimeEstimate.ExpectedDuration => min
                // Status is chosen in this order: an empty display name gives "NO INSTRUMENT", a
                // missing run-manager status gives "UNKNOWN", and any device in error gives
                // "Error". Otherwise the summary is mapped by FriendlyDisplay.GetInstrumentStatus.
                // "Error" is mixed case, but GetProcessStatusColor upper-cases its input, so it
                // still maps to RED.
                dcInstrumentState.status = !string.IsNullOrEmpty(wellKnownConfiguredMassSpec?.InstrumentNameDisplay) ? updateState.RunManagerStatus == null ?
                                                                                                                "UNKNOWN" : updateState.DeviceStatuses?.Any(m => m.IsError) == true ?
                                                                                                                "Error" : FriendlyDisplay.GetInstrumentStatus(updateState.RunManagerStatus.StatusSummary) : "NO INSTRUMENT"; // get the status summary of the instrument
                dcInstrumentState.processStatusColor = FriendlyDisplay.GetProcessStatusColor(dcInstrumentState.status);
                // Replaces the operator taken from settings, even when ActiveUser is null.
                dcInstrumentState.currentOperator = updateState?.ActiveUser;
                // Formats as completed/total, for example "3/10". With no queue, both sides are
                // empty and the text is just "/".
                dcInstrumentState.currentSampleQueue = $"{updateState.AcqQueue?.Queue_SamplesCompleted}/{updateState.AcqQueue?.Queue_SamplesTotal}";
            }
            else if (isInstrumentStatusOffline) //Give priority to the status
            {
                dcInstrumentState.status = "OFFLINE";
                dcInstrumentState.processStatusColor = "GRAY";
            }
            // Checked last so that a disabled almanac overrides both the run update and the
            // offline flag, clearing times, queue and configuration.
            if (!_almanacStateManager.IsAlmanacEnabled)
            {
                dcInstrumentState.status = "DISABLED";
                dcInstrumentState.processStatusColor = "GRAY";
                dcInstrumentState.currentOperator = "Unknown";
                dcInstrumentState.instrumentConfiguration = null;
                dcInstrumentState.remainingTime = 0;
                dcInstrumentState.totalTime = 0;
                dcInstrumentState.currentSampleQueue = "";
            }
            _instrumentStatusManagerWebDc.UpdateInstrumentState(dcInstrumentState);
        }

        /// <summary>
        /// Returns the mass spec display name when it is not null, followed by at most one
        /// companion device. The companion is picked by priority: the first detector's description,
        /// else "Brimerel SII" if any device is named SiiXcalibur, else the first autosampler, else
        /// the first gas chromatograph. A detector plus an autosampler gives [ms name, detector
        /// description].
        /// </summary>
        private List<string> GetConfiguredInstrumentsModuleName(KnownConfiguredInstruments configuredMassSpec)
        {
            var deviceNames = new List<string>();
            string massSpecDescription = configuredMassSpec?.InstrumentNameDisplay;
            if (massSpecDescription != null) {
                deviceNames.Add(massSpecDescription);
            }
            DeviceStatusInfo[] deviceStatus = _acquisitionClient.GetDeviceStatus();

            if (deviceStatus.Where(dev => dev.DeviceType.Equals(BrimerelFisher.Foundation.Configuration.DeviceType.Detector)).Count() > 0)
            {
                deviceNames.Add(deviceStatus.Where(dev => dev.DeviceType.Equals(BrimerelFisher.Foundation.Configuration.DeviceType.Detector)).FirstOrDefault().Description);
            }
            else if(deviceStatus.Any(dev => dev.Name.Equals("SiiXcalibur")))
            {
                deviceNames.Add("Brimerel SII");
            }
            else if (deviceStatus.Where(dev => dev.DeviceType.Equals(BrimerelFisher.Foundation.Configuration.DeviceType.AutoSampler)).Count() > 0)
            {
                deviceNames.Add(deviceStatus.Where(dev => dev.DeviceType.Equals(BrimerelFisher.Foundation.Configuration.DeviceType.AutoSampler)).FirstOrDefault().Description);
            }
            else if (deviceStatus.Where(dev => dev.DeviceType.Equals(BrimerelFisher.Foundation.Configuration.DeviceType.GasChromatograph)).Count() > 0)
            {
                deviceNames.Add(deviceStatus.Where(dev => dev.DeviceType.Equals(BrimerelFisher.Foundation.Configuration.DeviceType.GasChromatograph)).FirstOrDefault().Description);
            }
            return deviceNames;
        }
    }
}
