using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.Adapt.BaseModel;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.ConfiguredInstruments;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Inst;
using Agent.InstrumentConfigReporter.Acquisition;
using Agent.InstrumentConfigReporter.Acquisition.ConfiguredInstruments;

namespace Agent.InstrumentConfigReporter.FoundationManager
{
    /// <summary>
    /// This logic uploads the records in the SQLite table to API cloud (which uploads them to instrument configured table if there are any changes to data)
    /// </summary>
    public class UpdateInstrumentConfiguredToCloud : IUpdateInstrumentConfiguredToCloud
    {
        private readonly IGwClientFactory _gwClientFactory;
        private readonly IKnownConfiguredManager _knownConfiguredManager;
        private readonly ILocalAgentDb _localAgentDb;
        private readonly IProgressNotifier _progressNotifier;

        public UpdateInstrumentConfiguredToCloud(
            IGwClientFactory gwClientFactory,
            IKnownConfiguredManager knownConfiguredManager
            , ILocalAgentDb localAgentDb

            , IProgressNotifier progressNotifier
            )
        {
            _gwClientFactory = gwClientFactory;
            _knownConfiguredManager = knownConfiguredManager;
            _localAgentDb = localAgentDb;
            _progressNotifier = progressNotifier;
        }

        /// <summary>
        /// This method checks the instrument configurations reported. If its changed from what is there in cloud,
        /// Logbook entry is created and instrument configuration is updated.
        /// </summary>
        public void UpdateInstConfigAndLogbookEntry(List<InstConfigurationChange> instConfigurationChanges)
        {
            // Don't send instrument configuration to cloud if user haven't logged in to cloud. 
            if (ICAgentSettingsInstance.HasToken())
            {
                //Read from Sqlite DB
                UpdateInstConfiguredRequest requestedData = GetLatestDataFromSQLite();

                //add the logbook event only if the data has been changed
                AddLogbookEntryForConfiguredInstrumentsIfChanged(requestedData.FirstMassSpecImageName, instConfigurationChanges);
                //send to GW API
                SendToGwApi(requestedData);

            }

            // Raised on every call, including when no token exists and nothing is sent.
            _progressNotifier.RaiseNotifyAcquisitionStatusEvent(new IsAcquisitionServiceConnected { IsConnected = true });
        }
        
        /// <summary>
        /// Reads from SQlite DB 
        /// </summary>
        public UpdateInstConfiguredRequest GetLatestDataFromSQLite()
        {
            // Every locally stored configuration is read, not just the changed ones, so the cloud
            // receives the full set each time.
            List<InstConfigured> allConfigured = _localAgentDb.LocalInstrumentConfigurationDal.Get().ToInstConfigured();

            // The image name is derived from the stored configurations, and the landscape flag is
            // derived from that name.
            string img = FriendlyDisplay.GetImageName(allConfigured);
            bool isLandscape = FriendlyDisplay.GetImageTypeIsLandscape(img);

            var knownConfiguredInstruments = _knownConfiguredManager.GetWellKnownConfiguredMassSpec();

            // OrderByDescending on a bool puts true first, so mass spectrometers lead the list;
            // the sort is stable, so the stored order is kept within each group.
            return new UpdateInstConfiguredRequest
            {
                Configured = allConfigured.OrderByDescending(m => m.InstrumentType == InstrumentRegistryNames.InstType_MassSpec).ToList(),
                FirstMassSpecImageName = img,
                MSSerialNumber = knownConfiguredInstruments.EffectiveMSSerialNumber,
                IsLandscape = isLandscape
            };
        }

        /// <summary>
        /// This method sends configured instrument request to cloud API
        /// </summary>
        public void SendToGwApi(UpdateInstConfiguredRequest data)
        {
            // Send instrument configuration to GwApi  
            BaseResult<UpdateInstConfiguredResult> apiClientResult = _gwClientFactory.UpdateConfiguredInstruments(data);
            // On failure, the error is reported and the clock check and success notice are
            // skipped.
            if (!apiClientResult.IsSuccess)
            {
                _progressNotifier.RaiseNotifyError("Acquisition", apiClientResult.Exception, "Report Configured Instruments error: " + apiClientResult.Error, "SendToGwApi");
                return;
            }

            // A local clock ahead of or behind the server by more than 5 minutes triggers this.
            // Example: local 12:07, server 12:00 gives 7 minutes and warns.
            if ((DateTime.UtcNow - apiClientResult.Result.ServerDateTimeUTC).Duration() > TimeSpan.FromMinutes(5))
            {
                _progressNotifier.RaiseNotify("Agent", "Local is clock off by more than 5 minutes. Please check that Windows PC time is set correctly", Brimerel.Agent.Service.Model.Util.ProgressNotifyColor.Yellow);
            }
            _progressNotifier.RaiseNotify("Agent", "Instrument Configuration data sync to Cloud", Brimerel.Agent.Service.Model.Util.ProgressNotifyColor.Black);
        }

        /// <summary>
        /// This method sends the logbook entry to cloud. It's done only if there is any change to instrument configuration. 
        /// </summary>
        private void AddLogbookEntryForConfiguredInstrumentsIfChanged(string firstMassSpecImageName, List<InstConfigurationChange> changes)
        {
            // A ChangeType of 0 counts as no change; an empty list adds no event.
            bool atLeastOneChange = changes.Any(m => m.ChangeType != 0);
            if (atLeastOneChange)
            {
                var detail = new AddInstrumentEvent(EventCategory.InstrumentConfiguration,ICAgentSettingsInstance.ActiveTfcUsername, ICAgentSettingsInstance.ActiveTfcPrincipalId)
                {
                    DetailInstConfiguration = new DetailInstConfigurationEvent
                    {
                        FirstMassSpecImageName = firstMassSpecImageName,
                        Configured = changes
                    }
                };

                // The event is buffered locally first, so a failed sync attempt still leaves it
                // stored for a later attempt.
                _localAgentDb.BufferedMessageDal.InsertMessage(detail);
                // Fire and forget: the synchronizer sends in the background.
                _localAgentDb.SynchronizeManager.TrySynchronize(waitUntilFinished: false);
            }
        }
    }
}
