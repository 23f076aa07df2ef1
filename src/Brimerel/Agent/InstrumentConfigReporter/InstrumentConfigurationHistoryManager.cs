/*
 * Copies the identity, service and warranty details of configured instrument entries into the
 * local instrument configuration history, through an insert-or-update call on the data layer.
 * ValidateSerialNumber passes its entries here after filling them from the inventory response.
 */
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.Models;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.General;
using Brimerel.ICSCommon.Model.ServiceRequest;
using System;
using System.Collections.Generic;
using SC = Brimerel.Agent.Service.Contracts.Util.ServContractConstants;
using Brimerel.ICSCommon.Model.Util;
using Brimerel.Agent.Service.Contracts.Logic;
using Dapper;
using Brimerel.Agent.Service.Contracts.Network;
using agent = Brimerel.Agent.Service;
using C = Brimerel.ICSCommon.Model.Util.Constants;
using SM = Brimerel.Agent.Service.Model;

namespace Brimerel.Agent.InstrumentConfigReporter
{
    /// <summary>
    /// Instrument Configuration History Manager
    /// </summary>
    public class InstrumentConfigurationHistoryManager : IInstrumentConfigurationHistoryManager
    {
        private const string EventSource = "InstrumentConfigurationHistoryManager";
        private readonly ILocalAgentDb _localAgentDb;
        private readonly IProgressNotifier _progressNotifier;
        public InstrumentConfigurationHistoryManager(ILocalAgentDb localAgentDb, IProgressNotifier progressNotifier)
        {
            this._localAgentDb = localAgentDb;
            _progressNotifier = progressNotifier;
        }

        /// <summary>
        /// Insert Or Update Instrument Configuration History
        /// </summary>
        /// <param name="currentlyConfiguredInst"></param>
        /// <returns></returns>
        public string InsertOrUpdateInstrumentConfigurationHistory(List<LocalInstrumentConfiguration> currentlyConfiguredInst)
        {
            try
            {
                foreach (LocalInstrumentConfiguration item in currentlyConfiguredInst)
                {
                    if (!string.IsNullOrEmpty(item.SerialNumber) && !string.IsNullOrEmpty(item.InstrumentNameDisplay))
                    {
                        LocalInstrumentConfigurationHistory param = new LocalInstrumentConfigurationHistory()
                        {
                            SerialNumber = item.SerialNumber,
                            InstrumentNameDisplay = item.InstrumentNameDisplay,
                            MaterialId = item.MaterialId,
                            ProductFamily = item.ProductFamily,
                            IsEditable = item.IsEditable,
                            SerialNumberFound = item.SerialNumberFound,
                            ServiceProvider = item.ServiceProvider,
                            WarrantyExpirationDate = item.WarrantyExpirationDate
                        };
                        _localAgentDb.LocalInstrumentConfigurationHistoryDal.InsertOrUpdateInstrumentConfigurationHistory(param);
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure is only logged; the caller receives the message as the return value.
                _progressNotifier.RaiseNotifyLogOnly(EventSource, "Exception UpdateInstrumentConfigurationHistory : " + ex.Message);
                return ex.Message;
            }

            return null;
        }
    }
}
