/*
 * Keeps a local SQLite copy of symptom code lists and of which materials map to each list, using
 * Dapper. Each list is a SymptomCodeDefinition row whose codes are stored as JSON, and
 * SymptomCodeMap rows link material Ids to list Ids. GetSymptomCodesByMaterialId joins the two
 * tables to rebuild a SymptomCode for one material. InsertSymptomCodes replaces the whole content
 * by deleting everything and inserting each list inside one transaction.
 */
using Dapper;
using System.Data.SQLite;
using System.Linq;
using System.Data;
using Brimerel.Agent.Service.Contracts.SqLite;
using Newtonsoft.Json;
using System.Collections.Generic;
using Brimerel.ICSCommon.Model.SymptomCode;

namespace Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite
{
    public class LocalSymptomCodeDal : ILocalSymptomCodeDal
    {
        private readonly SQLiteConnection _sqliteConn;

        public LocalSymptomCodeDal(SQLiteConnection sqliteConn)
        {
            this._sqliteConn = sqliteConn;
        }

        /// <summary>
        /// Only the first joined row is used, and MaterialIds holds just the requested material
        /// even when others share the list; the result is null when the material has no mapping.
        /// </summary>
        public SymptomCode GetSymptomCodesByMaterialId(string materialId)
        {
            string sql = "SELECT * FROM SymptomCodeDefinition D INNER JOIN SymptomCodeMap M ON D.SymptomListId = M.SymptomListId WHERE M.MaterialId = @MaterialId;";
            var symptomCode = _sqliteConn.Query(sql, new { MaterialId = materialId }).Select(x => new SymptomCode
            {
                SymptomListId = x.SymptomListId,
                SymptomCodes = JsonConvert.DeserializeObject<List<string>>(x.SymptomCodes),
            }).FirstOrDefault();
            if (symptomCode != null)
            {
                symptomCode.MaterialIds = new List<string> { materialId };
            }
            return symptomCode;
        }

        public int InsertSymptomCode(SymptomCode symptomCode)
        {
            string sql = "";
            var parameters = new DynamicParameters();
            int index = 0;
            // MaterialIds must not be null; a null element is stored as an empty string.
            symptomCode.MaterialIds.ForEach(x =>
            {
                sql += "DELETE FROM SymptomCodeMap WHERE MaterialId = @MaterialId" + index + ";";
                sql += "INSERT INTO SymptomCodeMap (MaterialId, SymptomListId) VALUES (@MaterialId" + index + ", @SymptomListId);";
                parameters.Add("MaterialId" + index, x ?? string.Empty);
                index++;
            });
            sql += "INSERT INTO SymptomCodeDefinition (SymptomListId, SymptomCodes) VALUES (@SymptomListId, @SymptomCodes);";
            // Stored as a JSON array, e.g. codes a and b give ["a","b"] and no codes [];
            // GetSymptomCodesByMaterialId reads it back with JsonConvert.
            string symptomCodesString = JsonConvert.SerializeObject(symptomCode.SymptomCodes);
            parameters.Add("SymptomListId", symptomCode.SymptomListId);
            parameters.Add("SymptomCodes", symptomCodesString);
            return _sqliteConn.Execute(sql, parameters);
        }

        /// <summary>
        /// The count is the sum of rows affected by the inserts, not the number of lists, and
        /// excludes rows deleted by the initial wipe. If an insert throws, the transaction is
        /// disposed without Commit, so the wipe is rolled back too.
        /// </summary>
        public int InsertSymptomCodes(List<SymptomCode> symptomCodes)
        {
            int count = 0;
            using (var transaction = _sqliteConn.BeginTransaction())
            {
                DeleteAllSymptomCodes();
                symptomCodes.ForEach(x =>
                {
                    count += InsertSymptomCode(x);
                });
                transaction.Commit();
            }
            return count;
        }

        /// <summary>
        /// Returns the rows removed from both tables combined.
        /// </summary>
        public int DeleteAllSymptomCodes()
        {
            return _sqliteConn.Execute("DELETE FROM SymptomCodeMap; DELETE FROM SymptomCodeDefinition;");
        }
    }
}
