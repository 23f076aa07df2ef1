/*
 * Reads and rewrites instrument configuration rows in the table named by
 * InstrumentConfigurationTable. Lookups load every row with Get and pick the first match in
 * memory. The write methods each delete a chosen set of rows and then call InsertAll, which stamps
 * schema version 3 on each item before inserting it. UpdateSerialNumberAndServiceProvider blanks
 * serial numbers and service providers in place.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using Dapper;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.General;

namespace Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite
{
    public class LocalInstrumentConfigurationDal : ILocalInstrumentConfigurationDal
    {
        private readonly SQLiteConnection _sqliteConn;

        public LocalInstrumentConfigurationDal(SQLiteConnection sqliteConn)
        {
            this._sqliteConn = sqliteConn;
        }

        /// <summary>
        /// Public and static, and joined into every query except those in
        /// UpdateSerialNumberAndServiceProvider, which names InstrumentConfiguration6 directly.
        /// </summary>
        public static string InstrumentConfigurationTable = "InstrumentConfiguration6";

        public List<LocalInstrumentConfiguration> Get()
        {
            return _sqliteConn.Query<LocalInstrumentConfiguration>(@"SELECT * FROM " + InstrumentConfigurationTable).ToList();
        }

        /// <summary>
        /// Returns every row with the given Id as a list, which is empty when none match.
        /// </summary>
        public List<LocalInstrumentConfiguration> GetInstrumentId(string InstId)
        {
            var sql = @"SELECT * FROM " + InstrumentConfigurationTable + @" WHERE Id = @Id";
            return _sqliteConn.Query<LocalInstrumentConfiguration>(sql, new { Id = InstId })
                .ToList();
        }

        public LocalInstrumentConfiguration GetFirstMassSpec()
        {
            var configurations = Get();
            if (configurations == null) return null;
            // Exact, case-sensitive comparison of InstrumentType with "MS"; the first match in
            // Get's row order wins, and the result is null when none match.
            return configurations.FirstOrDefault(m => m.InstrumentType == "MS");
        }
        public LocalInstrumentConfiguration GetAutopopulatedLcPump()
        {
            var configurations = Get();
            if (configurations == null) return null;
            // Matches on the Type column, not on InstrumentType.
            return configurations.FirstOrDefault(m => m.Type == "Pump");
        }
        public LocalInstrumentConfiguration GetGCModules()
        {
            var configurations = Get();
            if (configurations == null) return null;
            // The substring tests are ordinal and case-sensitive: for example, SIIModule "7890 GC"
            // or InstKey "GasChrom" matches, while "gc" does not.
            return configurations.FirstOrDefault(m => 
                (!string.IsNullOrWhiteSpace(m.SIIModule) && (m.SIIModule.Contains("GC") || m.SIIModule.Contains("Gas"))) || 
                (!string.IsNullOrWhiteSpace(m.InstKey) && (m.InstKey.Contains("Gas") || m.InstKey.Contains("GC"))));
        }

        private int InsertAll(List<Brimerel.Agent.Service.Model.General.LocalInstrumentConfiguration> data)
        {
            if (data != null)
            {
                foreach (var item in data)
                {
                    // Changes the caller's objects, so they carry SchemaVersion 3 after the call.
                    item.SchemaVersion = 3;
                }
            }

            // Dapper runs the insert once per list element; the result is the number of rows
            // inserted.
            return _sqliteConn.Execute(@"INSERT INTO " + InstrumentConfigurationTable + @"
            ( InstKey, SchemaVersion, Id, InstrumentType, InstrumentTypeDisplay, InstrumentNameDisplay, FirmwareVersion, DriverVersion, 
                SerialNumber, ModelId, ModelName, Type, Description, SIIModule, 
                ConfiguredInstrument, WarrantyExpirationDate, ProductFamily,MaterialId, ServiceProvider, SerialNumberFound, IsEditable) VALUES
            (@InstKey,@SchemaVersion,@Id,@InstrumentType,@InstrumentTypeDisplay,@InstrumentNameDisplay,@FirmwareVersion,@DriverVersion,
                @SerialNumber,@ModelId,@ModelName,@Type,@Description,@SIIModule,
                @ConfiguredInstrument, @WarrantyExpirationDate, @ProductFamily, @MaterialId, @ServiceProvider, @SerialNumberFound, @IsEditable)", data);
        }

        public int DeleteAllAndInsert(List<Brimerel.Agent.Service.Model.General.LocalInstrumentConfiguration> data)
        {
            // Full replace: every row is deleted, then the given list is inserted.
            this.DeleteAll();
            return InsertAll(data);
        }

        private int DeleteAll()
        {
            return _sqliteConn.Execute($" DELETE FROM " + InstrumentConfigurationTable);
        }

        public int DeleteInstrumentType(string instrumentType)
        {
            var sql = $"DELETE FROM " + InstrumentConfigurationTable + " WHERE InstrumentType=@InstrumentType";
            return _sqliteConn.Execute(sql, new { InstrumentType = instrumentType });
        }

        public int DeleteInstrumentExceptId(string InstId)
        {
            var sql = $"DELETE FROM " + InstrumentConfigurationTable + " WHERE Id <> @Id";
            return _sqliteConn.Execute(sql, new { Id = InstId });
        }

        public int DeleteAndInsertInstrumentExceptId(List<Brimerel.Agent.Service.Model.General.LocalInstrumentConfiguration> data, string InstId)
        {
            // Rows with InstId survive and the new rows are added alongside them; the return value
            // counts only the inserts.
            this.DeleteInstrumentExceptId(InstId);
            return InsertAll(data);
          }

        public int DeleteInstrumentById(string InstId)
        {
            var sql = $"DELETE FROM " + InstrumentConfigurationTable + " WHERE Id = @Id";
            return _sqliteConn.Execute(sql, new { Id = InstId });
        }

        public int DeleteAndInsertInstrumentById(List<Brimerel.Agent.Service.Model.General.LocalInstrumentConfiguration> data, string InstId)
        {
            // Removes only the rows carrying InstId before inserting data; rows for other Ids
            // stay.
            this.DeleteInstrumentById(InstId);
            return InsertAll(data);
        }

        public int UpdateSerialNumberAndServiceProvider()
        {
            var localInstrumentConfiguration = new Brimerel.Agent.Service.Model.General.LocalInstrumentConfiguration()
            {
                SerialNumber = string.Empty,
                ServiceProvider = string.Empty,
                IsEditable = true
            };
            // Blanks SerialNumber only on rows marked editable.
            var AffectedRowsSerialNumber = _sqliteConn.Execute(@"UPDATE InstrumentConfiguration6 SET SerialNumber=@SerialNumber WHERE IsEditable=@IsEditable", localInstrumentConfiguration);
            // With no WHERE clause, ServiceProvider is blanked on every row.
            var AffectedRowsServiceProvider = _sqliteConn.Execute(@"UPDATE InstrumentConfiguration6 SET ServiceProvider=@ServiceProvider", localInstrumentConfiguration);

            // Rows can be counted twice: with 3 rows of which 2 are editable, the result is 2 + 3
            // = 5.
            return AffectedRowsSerialNumber + AffectedRowsServiceProvider;
        }
    }
}
