/*
 * Instrument-configuration reporter for the TNG service whose members do almost nothing.
 * Initialization and status updates are empty, it reports no configured instruments, it always
 * says the instrument service system is connected, and it only logs that ChroDataReader is not
 * supported. The constructor resolves one device communication manager from the factory, using
 * DeviceCommunicationType.DeviceType as it stands at that moment.
 */
using System;
using System.Collections.Generic;
using Agent.InstrumentConfigReporter;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.DeviceCommunication;
using Brimerel.Agent.Service.Contracts.Logic;
using Brimerel.Agent.Service.Model.Enum;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.Util;

namespace Brimerel.Agent.InstrumentConfigReporter.TngManager
{
    public class TngConfigurationManager : InstrumentConfigReporterBase
    {
        private readonly IDeviceCommunicationManager _deviceCommunicationManager;
        private readonly ITNGEventLogic _tngEventLogic;
        private readonly IProgressNotifier _progressNotifier;
        private readonly ISignatureProcessingManager _signatureProcessingManager;
        private readonly ISignatureEventSource _signatureEventSource;
        public const string EventSourceTNG = "TngConfigurationManager";
        public TngConfigurationManager(Func<DeviceDiType, IDeviceCommunicationManager> deviceCommunicationFactory,
             IProgressNotifier progressNotifier,
             ITNGEventLogic tngEventLogic,
             ISignatureProcessingManager signatureProcessingManager,
             ISignatureEventSource signatureEventSource)
        {
            // The factory runs once, so a later HTTP/HTTPS switch by the heartbeat does not
            // replace this manager.
            _deviceCommunicationManager = deviceCommunicationFactory.Invoke(DeviceCommunicationType.DeviceType);
            _progressNotifier = progressNotifier;
            _tngEventLogic = tngEventLogic;
            _signatureProcessingManager = signatureProcessingManager;
            _signatureEventSource = signatureEventSource;

        }
        public override void InitializeInstrumentConfigurationSystems()
        {
        }

        public override void UpdateDeviceStatusAndAcqDetail()
        {
        }

        public override List<LocalInstrumentConfiguration> QueryConfiguredInstruments()
        {
            // A new empty list is returned on each call, never null.
            return new List<LocalInstrumentConfiguration>();
        }

        public override void SetChroDataReader()
        {
            try
            {   
                // Only a log message is written; no reader is set.
                _progressNotifier.RaiseNotifyLogOnly(EventSourceTNG,"TNG Doesnot support ChroDataReader");     
            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotifyLogOnly(EventSourceTNG, $" Exception during setting of ChroDataReader: {ex.Message}");
            }

        }

        public override bool IsInstrumentServiceSystemConnected()
        {
            // A fixed true, independent of whether the TNG heartbeat currently succeeds.
            return true;
        }
    }
}
