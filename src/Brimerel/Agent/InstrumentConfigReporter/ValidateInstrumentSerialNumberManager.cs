/*
 * Sends configured instrument entries, with their product model and serial number, to the
 * inventory validation service through the gateway client. It writes the returned product family,
 * material number, warranty end date and found flag back onto the same entry objects.
 * ValidateSerialNumber then saves the entries to history, optionally replaces the local
 * configuration table and pushes it to the cloud, raises a configuration-changed notification and
 * refreshes symptom codes. ValidateSiiSerialNumber does only the request and the write-back, using
 * the SII module name as the product model. Both turn exceptions into an error string returned
 * next to the input list.
 */
using System;
using System.Collections.Generic;
using Brimerel.Adapt.BaseModel;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.ConfiguredInstruments;
using Brimerel.Agent.Service.Contracts.Logic;
using Brimerel.Agent.Service.Contracts.SqLite;

using Brimerel.Agent.Service.Model;
using Brimerel.Agent.Service.Model.General;
using Brimerel.ICSCommon.Model.Inst;
using Brimerel.ICSCommon.Model.ServiceRequest;
using Brimerel.ICSCommon.Model.Util;

namespace Brimerel.Agent.InstrumentConfigReporter
{
    public class ValidateInstrumentSerialNumberManager : IValidateInstrumentSerialNumberManager
    {
        private const string EventSource = nameof(ValidateInstrumentSerialNumberManager);
        private readonly ILocalAgentDb _localAgentDb;
        private readonly IAdaptGwClient _adaptGwClient;
        private IProgressNotifier _progressNotifier;
        private readonly IUpdateInstrumentConfiguredToCloud _updateInstrumentConfiguredToCloud;
        private readonly ISymptomCodeManager _symptomCodeManager;
        private readonly IInstrumentConfigurationHistoryManager _instrumentConfigurationHistoryManager;
        /// <summary>
        /// Matched as a substring of the product model with a case-sensitive comparison, so any
        /// model name containing it gets the serial prefix.
        /// </summary>
        private const string _qExactiveProductModel = "Q Exactive";
        private const string _qExactiveSerialNumberPrefix = "SN";
        public ValidateInstrumentSerialNumberManager(ILocalAgentDb localAgentDb, IAdaptGwClient adaptGwClient, IProgressNotifier progressNotifier,
                   IUpdateInstrumentConfiguredToCloud updateInstrumentConfiguredToCloud, ISymptomCodeManager symptomCodeManager,
                   IInstrumentConfigurationHistoryManager instrumentConfigurationHistoryManager)
        {
            _localAgentDb = localAgentDb;
            _adaptGwClient = adaptGwClient;
            _progressNotifier = progressNotifier;
            _updateInstrumentConfiguredToCloud = updateInstrumentConfiguredToCloud;
            _symptomCodeManager = symptomCodeManager;
            _instrumentConfigurationHistoryManager = instrumentConfigurationHistoryManager;
        }

        /// <summary>
        /// Validate Instrument Serial Number
        /// </summary>
        /// <param name="instConfigs"></param>
        /// <param name="isTriggeredFromUi"></param>
        /// <returns></returns>
        public (List<LocalInstrumentConfiguration> instConfigs, string Error) ValidateSerialNumber(List<LocalInstrumentConfiguration> instConfigs, bool isTriggeredFromUi = false)
        {
            string errorMessage = null;
            // Both locals are reused across iterations and are reassigned for every entry before
            // use.
            string productModel = "";
            string serialNumber = "";
            try
            {
                List<InventoryTableModel> instrumentDetailList = new List<InventoryTableModel>();
                foreach (var instrument in instConfigs)
                {
                    // For "Brimerel SII" entries the service is queried with the SII module name
                    // instead of the display name, and the matching below uses the same rule.
                    if (instrument.InstrumentNameDisplay != null && instrument.InstrumentNameDisplay.Equals("Brimerel SII"))
                    {
                        productModel = instrument?.SIIModule;
                    }
                    else
                    {
                        productModel = instrument?.InstrumentNameDisplay;

                    }
                    serialNumber = instrument?.SerialNumber;
                    // A Q Exactive serial number is prefixed with "SN" unless it is blank or already
                    // starts with it in any case. "12345" becomes "SN12345". The prefixed value is
                    // written back to the entry so the response match compares the same string.
                    if (productModel != null && productModel.Contains(_qExactiveProductModel))
                    {
                        if (!string.IsNullOrWhiteSpace(serialNumber) && !serialNumber.StartsWith(_qExactiveSerialNumberPrefix, StringComparison.OrdinalIgnoreCase))
                        {
                            instrument.SerialNumber = String.Concat(_qExactiveSerialNumberPrefix, serialNumber);
                        }
                    }
                    instrumentDetailList.Add(new InventoryTableModel
                    {
                        productModel = productModel,
                        instrumentSerialNumber = instrument.SerialNumber,
                    });
                }

                BaseResult<List<InventoryTargetResponse>> validateSerialNumberResponse = _adaptGwClient.ValidateSerialNumber(instrumentDetailList);
                _progressNotifier.RaiseNotifyLogOnly("Acquisition", $"InstrumentConfigurationReporter : Success : {validateSerialNumberResponse?.IsSuccess}");
                if (validateSerialNumberResponse.IsSuccess)
                {
                    foreach (var inst in instConfigs)
                    {
                        // An entry with no serial number can never match a response item, so it is
                        // marked not found without a search.
                        if (inst != null && string.IsNullOrWhiteSpace(inst.SerialNumber))
                        {
                            inst.SerialNumberFound = false;
                            continue;
                        }
                        else if(inst != null && inst.InstrumentNameDisplay == "Brimerel SII")
                        {
                            // The first response item whose reported model equals the entry's SII
                            // module and whose serial number equals the entry's is used. Both
                            // comparisons are ordinal and case-sensitive, and items with a blank
                            // model or serial number never match.
                            var targetResponse = validateSerialNumberResponse?.Result?.Find(m =>
                            {
                                if (!string.IsNullOrWhiteSpace(m.InventoryTarget.ReportedProductModel))
                                {
                                    if (m.InventoryTarget.ReportedProductModel.Equals(inst?.SIIModule))
                                    {
                                        return !string.IsNullOrWhiteSpace(m.InventoryTarget.SerialNumber) && m.InventoryTarget.SerialNumber.Equals(inst?.SerialNumber);
                                    }
                                }
                                return false;
                            });
                            // With no matching item, the entry's fields, including
                            // SerialNumberFound, stay as they were.
                            if (targetResponse != null)
                            {
                                if (targetResponse.InventoryRecordFound)
                                {
                                    inst.ProductFamily = targetResponse.InventoryTarget?.ProductFamily;
                                    inst.MaterialId = targetResponse.InventoryTarget?.MaterialNumber;
                                    inst.WarrantyExpirationDate = ValidateWarrantyDate(targetResponse.InventoryTarget?.WarrantyEndDate, targetResponse.InventoryTarget?.ExtendedWarrantyEndDate);
                                    inst.SerialNumberFound = targetResponse.InventoryRecordFound;
                                }
                                else
                                {
                                    // When the record is not found only the found flag is set to
                                    // false; product family, material number and warranty date
                                    // keep their previous values.
                                    inst.SerialNumberFound = targetResponse.InventoryRecordFound;
                                }
                            }
                        }
                        else
                        {
                            // Same rule as the SII branch, but the reported model is compared with
                            // the display name, which is what was sent as the product model for
                            // these entries.
                            var targetResponse = validateSerialNumberResponse?.Result?.Find(m =>
                            {
                                if (!string.IsNullOrWhiteSpace(m.InventoryTarget.ReportedProductModel))
                                {
                                    if (m.InventoryTarget.ReportedProductModel.Equals(inst?.InstrumentNameDisplay))
                                    {
                                        return !string.IsNullOrWhiteSpace(m.InventoryTarget.SerialNumber) && m.InventoryTarget.SerialNumber.Equals(inst?.SerialNumber);
                                    }
                                }
                                return false;
                            });
                            if (targetResponse != null)
                            {
                                if (targetResponse.InventoryRecordFound)
                                {
                                    inst.ProductFamily = targetResponse.InventoryTarget?.ProductFamily;
                                    inst.MaterialId = targetResponse.InventoryTarget?.MaterialNumber;
                                    inst.WarrantyExpirationDate = ValidateWarrantyDate(targetResponse.InventoryTarget?.WarrantyEndDate, targetResponse.InventoryTarget?.ExtendedWarrantyEndDate);
                                    inst.SerialNumberFound = targetResponse.InventoryRecordFound;
                                }
                                else
                                {
                                    inst.SerialNumberFound = targetResponse.InventoryRecordFound;
                                }
                            }
                        }
                    }
                }
                else
                {
                    errorMessage = validateSerialNumberResponse?.Error;
                }
                // History is written whether the service call succeeded or failed.
                _instrumentConfigurationHistoryManager.InsertOrUpdateInstrumentConfigurationHistory(instConfigs);

                if (isTriggeredFromUi)
                {
                    // The local table is replaced with exactly these entries before
                    // GetLatestDataFromSQLite runs, so the request sent to the gateway is built
                    // from the updated rows.
                    _localAgentDb.LocalInstrumentConfigurationDal.DeleteAllAndInsert(instConfigs);
                    var updateInstRequest = _updateInstrumentConfiguredToCloud.GetLatestDataFromSQLite();
                    _updateInstrumentConfiguredToCloud.SendToGwApi(updateInstRequest);
                }

                // The notification carries a fresh read of the stored rows. When the call did not
                // come from the UI those rows were not replaced above, so they can differ from the
                // validated list.
                _progressNotifier.RaiseNotifyInstConfigChangedEvent(_localAgentDb.LocalInstrumentConfigurationDal.Get());
                _symptomCodeManager.RefreshSymptomCodes();

                // A blank or whitespace-only gateway error is returned as null.
                if (!string.IsNullOrWhiteSpace(errorMessage))
                    return (instConfigs, errorMessage);
                else
                    return (instConfigs, null);
            }
            catch (Exception ex)
            {
                // The list is returned as far as it was changed before the exception, for example
                // with serial prefixes already added. A warranty date that Convert.ToDateTime
                // cannot parse also ends up here.
                return (instConfigs, "Exception while validating Serial Number : " + ex.Message);
            }
        }

        /// <summary>
        /// Validate SII Serial Number
        /// </summary>
        /// <param name="instConfigs"></param>
        /// <returns></returns>
        public (List<LocalInstrumentConfiguration> instConfigs, string Error) ValidateSiiSerialNumber(List<LocalInstrumentConfiguration> instConfigs)
        {
            try
            {
                List<InventoryTableModel> instrumentDetailList = new List<InventoryTableModel>();
                foreach (var instrument in instConfigs)
                {
                    instrumentDetailList.Add(new InventoryTableModel
                    {
                        productModel = instrument?.SIIModule,
                        instrumentSerialNumber = instrument?.SerialNumber,
                    });
                }

                BaseResult<List<InventoryTargetResponse>> validateSerialNumberResponse = _adaptGwClient.ValidateSerialNumber(instrumentDetailList);
                _progressNotifier.RaiseNotifyLogOnly("Acquisition", $"ValidateSiiSerialNumber : Success : {validateSerialNumberResponse?.IsSuccess}");
                if (!validateSerialNumberResponse.IsSuccess)
                {
                    _progressNotifier.RaiseNotify(EventSource, $"Validate SII Serial Number Success: {validateSerialNumberResponse.IsSuccess}, Error : {validateSerialNumberResponse?.Error}");
                    // A null list is returned here, while the exception path returns the input
                    // list.
                    return (null, "Error : " + validateSerialNumberResponse.Error);
                }

                foreach (var inst in instConfigs)
                {
                    if (inst != null && string.IsNullOrWhiteSpace(inst.SerialNumber))
                    {
                        inst.SerialNumberFound = false;
                        continue;
                    }
                    // Matching uses the SII module and serial number with ordinal, case-sensitive
                    // comparison, as in the SII branch of ValidateSerialNumber.
                    var targetResponse = validateSerialNumberResponse?.Result?.Find(m =>
                 {
                     if (!string.IsNullOrWhiteSpace(m.InventoryTarget.ReportedProductModel))
                     {
                         if (m.InventoryTarget.ReportedProductModel.Equals(inst?.SIIModule))
                         {
                             return !string.IsNullOrWhiteSpace(m.InventoryTarget.SerialNumber) && m.InventoryTarget.SerialNumber.Equals(inst?.SerialNumber);
                         }
                     }
                     return false;
                 });

                    if (targetResponse != null)
                    {
                        if (targetResponse.InventoryRecordFound)
                        {
                            inst.ProductFamily = targetResponse.InventoryTarget?.ProductFamily;
                            inst.MaterialId = targetResponse.InventoryTarget?.MaterialNumber;
                            inst.WarrantyExpirationDate = ValidateWarrantyDate(targetResponse.InventoryTarget?.WarrantyEndDate, targetResponse.InventoryTarget?.ExtendedWarrantyEndDate);
                            inst.SerialNumberFound = targetResponse.InventoryRecordFound;
                        }
                        else
                        {
                            inst.SerialNumberFound = targetResponse.InventoryRecordFound;
                        }
                    }
                }

                return (instConfigs, null);
            }
            catch (Exception ex)
            {
                return (instConfigs, "Exception while validating Serial Number : " + ex.Message);
            }
        }

        /// <summary>
        /// Prefers the extended warranty end date when it is non-blank, falls back to the standard
        /// end date, and returns DateTime.MinValue when both are blank. Example: an empty extended
        /// date and a non-blank standard date give the standard date, parsed by Convert.ToDateTime
        /// with the current culture. Text it cannot parse throws FormatException, which the
        /// callers' catch blocks turn into their error message.
        /// </summary>
        private DateTime ValidateWarrantyDate(string warrantyDateTime, string extendedWarrantyDateTime)
        {
            if (string.IsNullOrWhiteSpace(extendedWarrantyDateTime))
            {
                if (string.IsNullOrWhiteSpace(warrantyDateTime))
                {
                    return DateTime.MinValue;
                }

                return Convert.ToDateTime(warrantyDateTime);
            }

            return Convert.ToDateTime(extendedWarrantyDateTime);
        }
    }
}
