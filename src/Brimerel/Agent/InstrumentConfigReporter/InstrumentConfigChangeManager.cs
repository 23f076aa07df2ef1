/*
 * Compares the instrument entries currently configured on the agent with the rows stored in the
 * local agent database, and turns the differences into change records tagged as changed, added or
 * removed. UpdateCurrentConfiguredInstruments runs two passes and joins their results. The first
 * pass deletes stored rows whose instrument type no longer appears. The second pass matches
 * entries by Id and display name. SII entries flagged by IsLatestSiiConfigured are left out of the
 * Id pass and are compared in CheckInstrumentConfigurationChangesForSiiLatest by type, module and
 * description instead. The only state kept between calls is a flag that turns on once such an SII
 * entry has been seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agent.InstrumentConfigReporter.Acquisition.ConfiguredInstruments;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.Logic;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.General;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.Agent.InstrumentConfigReporter
{
    public class InstrumentConfigChangeManager : IInstrumentConfigChangeManager
    {
        /// <summary>
        /// Set to true by CheckForInstrumentConfigurationChanges when any current entry is an SII
        /// latest-configured one; nothing in this class sets it back to false, so it stays on for
        /// the life of the instance.
        /// </summary>
        private bool currentlySiiLatestConfigured = false;

        private readonly ILocalAgentDb _localAgentDb;
        private readonly IGwClientFactory _gwClientFactory;

        public InstrumentConfigChangeManager(ILocalAgentDb localAgentDb, IGwClientFactory gwClientFactory)
        {
            _localAgentDb = localAgentDb;
            _gwClientFactory = gwClientFactory;
        }        

        public List<InstConfigurationChange> UpdateCurrentConfiguredInstruments(List<LocalInstrumentConfiguration> currentlyConfigured)
        {
            List<InstConfigurationChange> instConfigurationChangeList = new List<InstConfigurationChange>();
            // The type-removal pass must run first: it deletes the rows of vanished types, so the
            // Id pass below reads the database after the deletion and does not report those rows
            // as removed a second time.
            List<InstConfigurationChange> currentlyConfiguredInstConfigurationChangeList =
                CheckForInstrumentTypeCurrentlyRemoved(currentlyConfigured);
            instConfigurationChangeList = CheckForInstrumentConfigurationChanges(currentlyConfigured);

            // The type removals are appended after the Id-pass records, so callers find them at
            // the end of the list.
            instConfigurationChangeList.AddRange(currentlyConfiguredInstConfigurationChangeList);

            var instSettings = _localAgentDb.InstSettingsDal.Get();
            if (_gwClientFactory.IsCloudConnectAllowed)
            {
                _ = instSettings.IsAlmanacEnabled;
            }

            return instConfigurationChangeList;
        }
        /// <summary>
        /// Reports every stored row whose instrument type has no entry in the current list as a
        /// removal, and deletes all rows of that type from the database. Rows come from a snapshot
        /// read before any deletion, so a type with several stored rows is deleted once but each of
        /// its rows is still reported. Example: two stored rows of type A and no current entry of
        /// type A give one DeleteInstrumentType call and two removal records.
        /// </summary>
        private List<InstConfigurationChange> CheckForInstrumentTypeCurrentlyRemoved(
            List<LocalInstrumentConfiguration> currentlyConfiguredInstruments)
        {
            List<InstConfigurationChange> instConfigurationChangeList = new List<InstConfigurationChange>();
            List<string> lstInstruments = new List<string>();
            // if instrument is currently null, and is not null in DB -> Configuration changed
            // if  configurations in DB doesnt match with the configurations available -> Configuration changed
            List<LocalInstrumentConfiguration> InstConfigListFromDb = _localAgentDb.LocalInstrumentConfigurationDal.Get();
            foreach (LocalInstrumentConfiguration instConfigFromDb in InstConfigListFromDb)
            {
                bool configChanged = false;
                if (!lstInstruments.Contains(instConfigFromDb.InstrumentType))
                {
                    // A type is kept as soon as any current entry has it, whatever that entry's
                    // other fields; the type comparison is ordinal and case-sensitive.
                    if (currentlyConfiguredInstruments.FirstOrDefault(m => instConfigFromDb.InstrumentType == m.InstrumentType) == null)
                    {
                        _localAgentDb.LocalInstrumentConfigurationDal.DeleteInstrumentType(instConfigFromDb.InstrumentType);

                        lstInstruments.Add(instConfigFromDb.InstrumentType);
                        configChanged = true;
                    }
                }
                else
                {
                    // This type was already deleted at an earlier row, so this row of the same
                    // type is reported as removed too.
                    configChanged = true;
                }

                if (configChanged)
                {
                    instConfigurationChangeList.Add(InstrumentConfigurationMapper.ToChanged(instConfigFromDb, InstrumentChangeType.InstrumentConfigurationChangedRemoveConfiguration));
                }
            }
            
            return instConfigurationChangeList;
        }

        /// <summary>
        /// Matches stored rows to current entries by Id. A stored row gives a changed record
        /// carrying the current entry when that entry differs; otherwise it gives a removed record
        /// carrying the stored row, when no current entry has both its Id and its display name.
        /// Current entries with no stored row of the same Id and display name then give added
        /// records.
        /// </summary>
        public List<InstConfigurationChange> CheckForInstrumentConfigurationChanges(List<LocalInstrumentConfiguration> currentConfiguredInstruments)
        {
            List<InstConfigurationChange> instConfigurationChangeList = new List<InstConfigurationChange>();
            List<string> lstInstruments = new List<string>();
            //Compare db records to current List
            List<LocalInstrumentConfiguration> InstConfigListFromDb = _localAgentDb.LocalInstrumentConfigurationDal.Get();
            foreach (LocalInstrumentConfiguration instConfigFromDb in InstConfigListFromDb)
            {
                bool configChanged = false;
                // Placeholder until a match is looked up; when the non-MS branch skips an already
                // reported Id it stays this empty object, but configChanged is then false, so it
                // is never mapped.
                LocalInstrumentConfiguration instrument = new LocalInstrumentConfiguration();
                // An MS row counts as changed when the current entry with the same Id has a
                // different non-blank serial number, a different driver version or a different
                // ConfiguredInstrument value. A current MS entry with an empty serial, the same
                // driver version and the same ConfiguredInstrument gives no change record.
                if (instConfigFromDb.InstrumentType == "MS")
                {
                    instrument = currentConfiguredInstruments.FirstOrDefault(m =>
                    {
                        if (instConfigFromDb.Id == m.Id)
                        {
                            if (string.IsNullOrWhiteSpace(m.SerialNumber) || instConfigFromDb.SerialNumber == m.SerialNumber)
                            {
                                if (instConfigFromDb.DriverVersion == m.DriverVersion)
                                {
                                    return instConfigFromDb.ConfiguredInstrument != m.ConfiguredInstrument;
                                }
                            }
                            return true;
                        }
                        return false;
                    });
                    if (instrument != null)
                    {
                        configChanged = true;
                    }
                }
                else
                {
                    // For other types the match needs the same Id and a driver version that differs
                    // from the stored one. SII entries share one Id and are compared by
                    // CheckInstrumentConfigurationChangesForSiiLatest instead. lstInstruments keeps
                    // any Id from being reported as changed more than once.
                    if (!lstInstruments.Contains(instConfigFromDb.Id))
                    {
                        instrument = currentConfiguredInstruments.FirstOrDefault(m => instConfigFromDb.Id == m.Id && !m.IsLatestSiiConfigured() && instConfigFromDb.DriverVersion != m.DriverVersion);
                        if (instrument != null)
                        {
                            configChanged = true;
                        }
                    }
                }

                if (configChanged)
                {
                    instConfigurationChangeList.Add(InstrumentConfigurationMapper.ToChanged(instrument, InstrumentChangeType.InstrumentConfigurationChanged));
                    // Recording the Id keeps later stored rows with the same Id from being
                    // reported again in the non-MS branch, and keeps the current entry from being
                    // reported as added below.
                    lstInstruments.Add(instConfigFromDb.Id);
                }
                else
                {
                    // Reached whenever no change was found, including for an Id already reported.
                    // The row counts as removed only when no current entry has both its Id and its
                    // display name, so an entry whose display name changed is reported as removed
                    // here and as added below.
                    var isInstrumentExist = currentConfiguredInstruments.FirstOrDefault(m => m.Id == instConfigFromDb?.Id && m.InstrumentNameDisplay == instConfigFromDb?.InstrumentNameDisplay);
                    if (isInstrumentExist == null)
                    {
                        instConfigurationChangeList.Add(InstrumentConfigurationMapper.ToChanged(instConfigFromDb, InstrumentChangeType.InstrumentConfigurationChangedRemoveConfiguration));
                    }
                }
            }

            //Compare current List to db records
            foreach (var instConfig in currentConfiguredInstruments)
            {
                // SII latest-configured entries only set the flag here and are never reported as
                // added by this method.
                if (instConfig.IsLatestSiiConfigured())
                {
                    if (!currentlySiiLatestConfigured)
                    {
                        currentlySiiLatestConfigured = true;
                    }
                    continue;
                }
                // Ids already reported as changed are skipped, so one entry does not appear as
                // both changed and added.
                if (!lstInstruments.Contains(instConfig.Id))
                {
                    LocalInstrumentConfiguration changedInstrumentConfig =
                            InstConfigListFromDb.FirstOrDefault(m => instConfig?.Id == m.Id && instConfig?.InstrumentNameDisplay == m.InstrumentNameDisplay);
                    if (changedInstrumentConfig == null)
                    {
                        instConfigurationChangeList.Add(InstrumentConfigurationMapper.ToChanged(instConfig, InstrumentChangeType.InstrumentConfigurationChangedAdd));
                    }
                }
            }

            return instConfigurationChangeList;
        }

        /// <summary>
        /// Compares the current SII entries with the stored "SiiXcalibur" rows. Stored rows with a
        /// driver version below 1.4, or with no version or one that does not parse, are skipped;
        /// for example "1.3.9" and "3" are skipped and "1.4" is compared.
        /// </summary>
        public List<InstConfigurationChange> CheckInstrumentConfigurationChangesForSiiLatest(
                List<LocalInstrumentConfiguration> currentInstConfigSiiLatest)
        {
            List<string> lstInstruments = new List<string>();
            List<InstConfigurationChange> instConfigurationChangeList = new List<InstConfigurationChange>();

            // The add pass further down matches against all of these rows, including those below
            // 1.4 that the first loop skips.
            List<LocalInstrumentConfiguration> InstConfigListFromDb = _localAgentDb.LocalInstrumentConfigurationDal.GetInstrumentId("SiiXcalibur");
            foreach (LocalInstrumentConfiguration instConfigFromDb in InstConfigListFromDb)
            {
                if (Version.TryParse(instConfigFromDb.DriverVersion, out Version driverVersion) && driverVersion.CompareTo(new Version("1.4")) >= 0)
                {
                    bool siiModuleChanged = false;
                    // A stored row with a module counts as changed when a current entry has the
                    // same Type and InstKey but another module; the record carries the current
                    // entry, and the stored row's serial number is remembered.
                    if (instConfigFromDb.SIIModule != null)
                    {
                        LocalInstrumentConfiguration changedInstrumentConfig = currentInstConfigSiiLatest.FirstOrDefault(m => instConfigFromDb.Type == m.Type &&
                              instConfigFromDb.InstKey == m.InstKey && instConfigFromDb.SIIModule != m.SIIModule);
                        if (changedInstrumentConfig != null)
                        {
                            instConfigurationChangeList.Add(InstrumentConfigurationMapper.ToChanged(changedInstrumentConfig, InstrumentChangeType.InstrumentConfigurationChanged));
                            // Example: a stored row with module A and serial S, and a current
                            // entry of the same Type and InstKey with module B and serial S, give
                            // one change record. The add pass then finds no stored row with module
                            // B, but it skips the entry because S is listed.
                            lstInstruments.Add(instConfigFromDb.SerialNumber);
                            siiModuleChanged = true;
                        }
                    }
                    // Without a module change, the row is removed when no current entry shares its
                    // Type, module and description; a row with a null module is checked only this
                    // way.
                    if (!siiModuleChanged)
                    {
                        var isInstrumentExist = currentInstConfigSiiLatest.FirstOrDefault(m => m.Type == instConfigFromDb.Type &&
                        instConfigFromDb.SIIModule == m.SIIModule && instConfigFromDb.Description == m.Description);
                        if (isInstrumentExist == null)
                        {
                            instConfigurationChangeList.Add(InstrumentConfigurationMapper.ToChanged(instConfigFromDb, InstrumentChangeType.InstrumentConfigurationChangedRemoveConfiguration));
                        }
                    }
                }
            }

            foreach (var instConfig in currentInstConfigSiiLatest)
            {
                var isInstrumentExist = InstConfigListFromDb.FirstOrDefault(m => instConfig.Type == m.Type &&
                       instConfig.SIIModule == m.SIIModule && instConfig.Description == m.Description);
                if (isInstrumentExist == null)
                {
                    // Only the stored row's serial number is listed, so an add is suppressed only
                    // when the current entry carries that same serial number.
                    if (!lstInstruments.Contains(instConfig.SerialNumber))
                    {
                        instConfigurationChangeList.Add(InstrumentConfigurationMapper.ToChanged(instConfig, InstrumentChangeType.InstrumentConfigurationChangedAdd));

                    }
                }
            }

            return instConfigurationChangeList;
        }
    }
}
