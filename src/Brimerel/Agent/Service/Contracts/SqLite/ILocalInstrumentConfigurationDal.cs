/*
 * Declares the store of local instrument configurations: read all rows, rows for one instrument
 * id, or the first mass spec, autopopulated LC pump or GC modules, and replace rows wholesale, by
 * instrument type or around one id.
 */
using System.Collections.Generic;
using Brimerel.Agent.Service.Model.General;

namespace Brimerel.Agent.Service.Contracts.SqLite
{
    /// <summary>Persistence of LocalInstrumentConfigurationDal.</summary>
    public interface ILocalInstrumentConfigurationDal
    {
        List<LocalInstrumentConfiguration> Get();
        List<LocalInstrumentConfiguration> GetInstrumentId(string InstId);
        LocalInstrumentConfiguration GetFirstMassSpec();
        LocalInstrumentConfiguration GetAutopopulatedLcPump();
        LocalInstrumentConfiguration GetGCModules();
        int DeleteAllAndInsert(List<LocalInstrumentConfiguration> data);
        int DeleteInstrumentType(string instrumentType);
        int DeleteInstrumentExceptId(string InstId);
        /// <summary>
        /// The ExceptId and ById variants pair a delete with an insert of the given list, applied
        /// to rows other than InstId or to InstId itself.
        /// </summary>
        int DeleteAndInsertInstrumentExceptId(List<LocalInstrumentConfiguration> data, string InstId);
        int DeleteInstrumentById(string InstId);
        int DeleteAndInsertInstrumentById(List<LocalInstrumentConfiguration> data, string InstId);
        int UpdateSerialNumberAndServiceProvider();
    }
}
