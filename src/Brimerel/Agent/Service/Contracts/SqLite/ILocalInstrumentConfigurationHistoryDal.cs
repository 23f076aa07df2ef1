/*
 * Declares the store of instrument configuration history rows, keyed by serial number and display
 * name: list all, look up or delete by that pair, and insert or update one row.
 */
using System.Collections.Generic;
using Brimerel.Agent.Service.Contracts.Models;

namespace Brimerel.Agent.Service.Contracts.SqLite
{
    /// <summary>Persistence of LocalInstrumentConfigurationHistoryDal.</summary>
    public interface ILocalInstrumentConfigurationHistoryDal
    {
        List<LocalInstrumentConfigurationHistory> Get();
        List<LocalInstrumentConfigurationHistory> GetInstrumentConfigurationHistoryBySerialNumberAndModel(string serialNumber, string instrumentNameDisplay);
        int DeleteInstrumentConfigurationHistoryBySerialNumberAndModel(string serialNumber, string instrumentNameDisplay);
        /// <summary>
        /// Takes the full history model, warranty date and service provider included.
        /// </summary>
        int InsertOrUpdateInstrumentConfigurationHistory(LocalInstrumentConfigurationHistory localInstrumentConfigurationHistory);
    }
}
