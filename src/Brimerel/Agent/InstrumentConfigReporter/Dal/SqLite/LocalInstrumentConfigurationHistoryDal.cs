/*
 * Stores per-instrument configuration history rows, each identified by the pair of serial number
 * and display name, in the table named by InstrumentConfigurationHistoryTable. InsertOrUpdate
 * first queries for that pair and then either updates the matching rows or inserts a new one; the
 * lookup and the write are separate statements. Each command is built by joining the static table
 * name to SQL text, while values are passed as Dapper parameters taken from properties with the
 * same names.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Brimerel.Agent.Service.Contracts.Models;
using Brimerel.Agent.Service.Contracts.SqLite;
using System.Data.SQLite;

namespace Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite
{
    public class LocalInstrumentConfigurationHistoryDal : ILocalInstrumentConfigurationHistoryDal
    {
        private readonly SQLiteConnection _sqliteConn;
        /// <summary>
        /// Public and not readonly, and read each time a command is built, so assigning it
        /// redirects every statement in this class.
        /// </summary>
        public static string InstrumentConfigurationHistoryTable = "InstrumentConfigurationHistory1";

        public LocalInstrumentConfigurationHistoryDal(SQLiteConnection sqliteConn)
        {
            _sqliteConn = sqliteConn;
        }

        public List<LocalInstrumentConfigurationHistory> Get()
        {
            var sqlCommand = "SELECT * FROM " + InstrumentConfigurationHistoryTable;

            // The buffered query loads every row into memory; an empty table gives an empty list.
            return _sqliteConn.Query<LocalInstrumentConfigurationHistory>(sqlCommand, buffered: true).ToList();
        }

        /// <summary>
        /// Both columns must match exactly; a null argument binds as NULL, and "= NULL" matches no
        /// row in SQL.
        /// </summary>
        public List<LocalInstrumentConfigurationHistory> GetInstrumentConfigurationHistoryBySerialNumberAndModel(string serialNumber,
            string instrumentNameDisplay)
        {
            // The members are named as the parameters: SQLite matches parameter names by case.
            var sqlCommand = "SELECT * FROM " + InstrumentConfigurationHistoryTable+ " WHERE SerialNumber = @SerialNumber AND InstrumentNameDisplay=@InstrumentNameDisplay";

            return _sqliteConn.Query<LocalInstrumentConfigurationHistory>(sqlCommand, new { SerialNumber = serialNumber, InstrumentNameDisplay = instrumentNameDisplay }, buffered: true).ToList();
        }

        public int DeleteInstrumentConfigurationHistoryBySerialNumberAndModel(string serialNumber, string instrumentNameDisplay)
        {
            var sqlCommand = "DELETE FROM " + InstrumentConfigurationHistoryTable + " WHERE SerialNumber = @SerialNumber AND InstrumentNameDisplay=@InstrumentNameDisplay";

            // Returns the number of rows deleted, 0 when none match.
            return _sqliteConn.Execute(sqlCommand, new { SerialNumber = serialNumber, InstrumentNameDisplay = instrumentNameDisplay });
        }

        public int InsertOrUpdateInstrumentConfigurationHistory(LocalInstrumentConfigurationHistory localInstrumentConfigurationHistory)
        {
            // Any match picks the update path, and that update then changes every row with the
            // pair, not just the first.
            if (GetInstrumentConfigurationHistoryBySerialNumberAndModel(localInstrumentConfigurationHistory.SerialNumber,
                    localInstrumentConfigurationHistory.InstrumentNameDisplay).Count() > 0)
            {
                // The two paths return different things: the update path returns a count of
                // changed rows (for example 1), the insert path returns the new rowid (for example
                // 42).
                return UpdateInstrumentConfigurationHistory(localInstrumentConfigurationHistory);
            }

            return InsertInstrumentConfigurationHistory(localInstrumentConfigurationHistory);

        }

        private int InsertInstrumentConfigurationHistory(LocalInstrumentConfigurationHistory localInstrumentConfigurationHistory)
        {
           
            // Two statements in one command: the insert, then last_insert_rowid() so the new row's
            // id comes back on the same connection.
            var sqlCommand = "INSERT INTO " + InstrumentConfigurationHistoryTable + @"
                 ( SerialNumber, InstrumentNameDisplay, ProductFamily, MaterialId,WarrantyExpirationDate, 
                  ServiceProvider, SerialNumberFound, IsEditable) 
                VALUES (@SerialNumber,@InstrumentNameDisplay,@ProductFamily,@MaterialId,@WarrantyExpirationDate,@ServiceProvider,
               @SerialNumberFound,@IsEditable);
            select last_insert_rowid()";

            return _sqliteConn.Query<int>(sqlCommand, localInstrumentConfigurationHistory, buffered: true).First();

        }

        private int UpdateInstrumentConfigurationHistory(LocalInstrumentConfigurationHistory localInstrumentConfigurationHistory)
        {
            
            // SerialNumber and InstrumentNameDisplay appear only in WHERE, so an update never
            // changes the key pair.
            var sqlCommand = "UPDATE " + InstrumentConfigurationHistoryTable + @" SET ProductFamily=@ProductFamily,MaterialId=@MaterialId,
            WarrantyExpirationDate=@WarrantyExpirationDate,ServiceProvider=@ServiceProvider,SerialNumberFound=@SerialNumberFound,
            IsEditable=@IsEditable WHERE SerialNumber = @SerialNumber AND InstrumentNameDisplay=@InstrumentNameDisplay";

            // Returns the number of rows updated.
            return _sqliteConn.Execute(sqlCommand, localInstrumentConfigurationHistory);

        }

    }
}
