/*
 * Persists the instrument's registration as a single row, with the table and columns chosen from
 * FeatureToggle.TfcPlatform on each call. EncryptAndInsert encrypts the secret fields with
 * StringCipher before Insert replaces the table's contents. Get and GetIconInstrumentRegistration
 * read the first row back and decrypt only the master token into MasterTokenUnencrypted. Delete
 * first copies the row to an archive table on the ICON platform, and DeleteInstrumentRegistration2
 * clears the second table on any platform.
 */
using System.Data.SQLite;
using System.Linq;
using Dapper;
using Brimerel.Agent.InstrumentConfigReporter.Util;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.Service.Model.Util;

namespace Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite
{
    /// <summary>
    /// Keeps a single registration row; platform decides which table is used,
    /// InstrumentRegistration3 for BRIMEREL_FISHER and InstrumentRegistration2 otherwise.
    /// </summary>
    public class LocalInstrumentRegistrationDal : ILocalInstrumentRegistrationDal
    {
        /// <summary>
        /// Passphrase shared by every Encrypt and Decrypt call here; a value encrypted under one
        /// passphrase needs the same one to decrypt.
        /// </summary>
        private const string MsPassPhrase = "<PASSPHRASE>";

        private readonly SQLiteConnection _sqliteConn;

        /// <summary>
        /// No connection is set here, yet all data methods go through _sqliteConn.
        /// </summary>
        public LocalInstrumentRegistrationDal()
        {
        }

        public LocalInstrumentRegistrationDal(SQLiteConnection sqliteConn)
        {
            _sqliteConn = sqliteConn;
        }

        /// <summary>
        /// The master token is always encrypted; the private key only on BRIMEREL_FISHER, the only
        /// platform whose table stores it.
        /// </summary>
        public int EncryptAndInsert(LocalInstrumentRegistration reg)
        {
            // Reads MasterTokenUnencrypted and overwrites MasterToken on the caller's object, so
            // reg holds ciphertext after the call.
            reg.MasterToken = StringCipher.Encrypt(reg.MasterTokenUnencrypted, MsPassPhrase);

            if (FeatureToggle.TfcPlatform == TfcInstrumentPlatform.BRIMEREL_FISHER)
            {
                reg.PrivKey = StringCipher.Encrypt(reg.PrivKeyUnencrypted, MsPassPhrase);
            }

            return Insert(reg);
        }

        private int Insert(LocalInstrumentRegistration reg)
        {
            // DELETE then INSERT in one command, so the table holds just the inserted row
            // afterwards; the column list for table 2 leaves out Cert, PubKey and PrivKey.
            var sql = FeatureToggle.TfcPlatform == TfcInstrumentPlatform.BRIMEREL_FISHER
                ? @" 
                    DELETE FROM InstrumentRegistration3;
                    INSERT INTO InstrumentRegistration3
                    ( DeviceId, Cert, PubKey, PrivKey, MasterToken, RegisteredByUserName, RegisteredByPrincipalId, InstrumentName) VALUES
                    (@DeviceId,@Cert,@PubKey,@PrivKey,@MasterToken,@RegisteredByUserName,@RegisteredByPrincipalId,@InstrumentName)"
                : @" 
                    DELETE FROM InstrumentRegistration2;
                    INSERT INTO InstrumentRegistration2
                    ( DeviceId,                        MasterToken, RegisteredByUserName, RegisteredByPrincipalId, InstrumentName) VALUES
                    (@DeviceId,                       @MasterToken,@RegisteredByUserName,@RegisteredByPrincipalId,@InstrumentName)";

            return _sqliteConn.Execute(sql, reg);
        }

        public LocalInstrumentRegistration Get()
        {
            var query = FeatureToggle.TfcPlatform == TfcInstrumentPlatform.BRIMEREL_FISHER
                ? "SELECT * FROM InstrumentRegistration3"
                : "SELECT * FROM InstrumentRegistration2";

            // Takes the first row; null means no registration and skips decryption.
            var reg = _sqliteConn.Query<LocalInstrumentRegistration>(query, buffered: true).FirstOrDefault();

            if (reg != null)
            {
                // Only the master token is decrypted; on BRIMEREL_FISHER, PrivKey stays as stored
                // ciphertext.
                reg.MasterTokenUnencrypted = StringCipher.Decrypt(reg.MasterToken, MsPassPhrase);
            }

            return reg;
        }

        public LocalInstrumentRegistration GetIconInstrumentRegistration()
        {
            // Reads table 2 on every platform.
            const string sql = "SELECT * FROM InstrumentRegistration2";

            LocalInstrumentRegistration reg;
            // A SQLiteException, such as one from a missing table, is treated as no registration;
            // other exceptions propagate.
            try
            { reg = _sqliteConn.Query<LocalInstrumentRegistration>(sql, buffered: true).FirstOrDefault(); }
            catch (SQLiteException)
            { reg = null; }

            if (reg != null)
            {
                reg.MasterTokenUnencrypted = StringCipher.Decrypt(reg.MasterToken, MsPassPhrase);
            }

            return reg;
        }

        public int UpdateInstrumentName(string instrumentName)
        {
            var sql = FeatureToggle.TfcPlatform == TfcInstrumentPlatform.BRIMEREL_FISHER
                ? "UPDATE InstrumentRegistration3 SET InstrumentName=@InstrumentName"
                : "UPDATE InstrumentRegistration2 SET InstrumentName=@InstrumentName";

            // No WHERE clause, so every row is renamed; that is the one registration row if it
            // exists, and the method returns 0 if none does.
            return _sqliteConn.Execute(sql, new {InstrumentName = instrumentName});
        }

        public int Delete()
        {
            // On ICON the current rows are copied to the archive before deletion; INSERT ...
            // SELECT * needs the archive's columns to match in count and order.
            if (FeatureToggle.TfcPlatform == TfcInstrumentPlatform.ICON)
            {
                _sqliteConn.Execute("INSERT INTO zArchive_InstrumentRegistration2  SELECT * FROM InstrumentRegistration2");
            }

            //if: in tfc platform then delete new IR3 table and leave old IR2 table untouched
            var sql = FeatureToggle.TfcPlatform == TfcInstrumentPlatform.BRIMEREL_FISHER
                ? "DELETE FROM InstrumentRegistration3"
                : "DELETE FROM InstrumentRegistration2";

            // Returns the rows deleted from the active table, not the count archived.
            return _sqliteConn.Execute(sql);
        }

        public int DeleteInstrumentRegistration2()
        {
            const string sql = "DELETE FROM InstrumentRegistration2";
            return _sqliteConn.Execute(sql);
        }
    }
}
