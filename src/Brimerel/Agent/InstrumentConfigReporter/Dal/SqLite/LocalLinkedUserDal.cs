/*
 * Reads and writes rows of the LinkedUser2 SQLite table through Dapper and maps them to
 * LocalLinkedUser objects. Each method runs its own statement on the one connection given to the
 * constructor, so calls share no state beyond that connection and the table. Two flags are moved
 * by clearing them everywhere first and then setting them on named rows: UpdateActiveUser does
 * this for IsActive, and UpdateServiceContactProvider does it for IsServiceContactNumber. Lookups
 * that return one user take the first matching row and return null when no row matches.
 */
using Dapper;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.SqliteModel;

namespace Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite
{
    public class LocalLinkedUserDal : ILocalLinkedUserDal
    {
        /// <summary>
        /// The caller supplies the connection; nothing in this class opens, closes or disposes it.
        /// </summary>
        private readonly SQLiteConnection _sqliteConn;
        public LocalLinkedUserDal(SQLiteConnection sqliteConn)
        {
            _sqliteConn = sqliteConn;
        }
        /// <summary>
        /// The insert and last_insert_rowid() run as one command, so the id returned is the one
        /// this insert produced. The id is also written back into the passed object.
        /// </summary>
        public int Insert(LocalLinkedUser localLinkedUser)
        {
            const string sql = @"INSERT INTO LinkedUser2
            ( UserName, PrincipalId, Role, IsActive,ContactNumber,IsServiceContactNumber) VALUES 
            (@UserName,@PrincipalId,@Role,@IsActive,@ContactNumber,@IsServiceContactNumber);
            select last_insert_rowid()";
            var generatedId = _sqliteConn.Query<int>(sql, localLinkedUser).First();
            localLinkedUser.Id = generatedId;
            return generatedId;
        }
        public LocalLinkedUser GetServiceContactInfo()
        {
            return _sqliteConn.Query<LocalLinkedUser>("SELECT * FROM LinkedUser2 WHERE IsServiceContactNumber=1").FirstOrDefault();
        }
        public LocalLinkedUser GetActiveUser()
        {
            // The row flagged active wins. If no row has IsActive=1, the first row of the table is
            // used instead, so the result is null only when the table is empty.
            var result = _sqliteConn.Query<LocalLinkedUser>("SELECT * FROM LinkedUser2 WHERE IsActive=1").FirstOrDefault();
            if (result == null)
            {
                result = _sqliteConn.Query<LocalLinkedUser>("SELECT * FROM LinkedUser2").FirstOrDefault();
            }
            return result;
        }
        public LocalLinkedUser GetServiceContactUser()
        {
            return _sqliteConn.Query<LocalLinkedUser>("SELECT * FROM LinkedUser2 WHERE IsServiceContactNumber=1").FirstOrDefault();
        }
        public List<LocalLinkedUser> GetUsersWithContactNumber()
        {
            return _sqliteConn.Query<LocalLinkedUser>("SELECT * FROM LinkedUser2 WHERE IsServiceContactNumber = 1").ToList();
        }
        public LocalLinkedUser GetUserServiceContactNumber(string userName)
        {
            // Only ContactNumber is selected, so the returned object has just that property filled
            // and the others left at their defaults. The result is null when no row has that
            // UserName.
            const string sql = "SELECT ContactNumber FROM LinkedUser2 WHERE UserName=@UserName";
            return _sqliteConn.Query<LocalLinkedUser>(sql, new { UserName = userName }).FirstOrDefault();
        }
        public LocalLinkedUser GetFirstAdminUser()
        {
            // Role is stored as the enum's integer value. The value inlined here is a compile-time
            // enum constant, not caller input.
            var sql = $"SELECT * FROM LinkedUser2 WHERE Role={(int)LocalInstUserRole.Administrators}";
            return _sqliteConn.Query<LocalLinkedUser>(sql).FirstOrDefault();
        }
        public List<LocalLinkedUser> GetAdminUsers(string activeUserName)
        {
            var sql = $"SELECT * FROM LinkedUser2 WHERE Role={(int)LocalInstUserRole.Administrators} Order by UserName asc";
            // The database sorts administrators by UserName, and the active user's name is then
            // filtered out in memory. For example, admins "ann", "bob" and "cy" with
            // activeUserName "bob" give ann, cy.
            return _sqliteConn.Query<LocalLinkedUser>(sql).Where((i) => i.UserName != activeUserName).ToList();
        }
        public LocalLinkedUser GetUserByPrincipalId(string principalId)
        {
            return _sqliteConn.Query<LocalLinkedUser>("SELECT * FROM LinkedUser2 WHERE PrincipalId=@PrincipalId", new { PrincipalId = principalId }).FirstOrDefault();
        }
        public LocalLinkedUser GetLinkedUserByUserName(string userName)
        {
            return _sqliteConn.Query<LocalLinkedUser>("SELECT * FROM LinkedUser2 WHERE UserName=@UserName", new { UserName = userName }).FirstOrDefault();
        }
        public List<LocalLinkedUser> ListLinkedUsers()
        {
            return _sqliteConn.Query<LocalLinkedUser>("SELECT * FROM LinkedUser2").ToList();
        }
        public string UpdateActiveUser(string userName)
        {
            // The three statements run in order as one command. Clearing IsActive first means only
            // rows named userName are active afterwards. If no row has that name, every row ends
            // inactive and the result is null; otherwise the PrincipalId of the first matching row
            // is returned.
            return _sqliteConn.Query<string>(@"
            UPDATE LinkedUser2 SET IsActive=0;
            UPDATE LinkedUser2 SET IsActive=1 WHERE UserName=@UserName;
            SELECT PrincipalId from LinkedUser2 WHERE UserName=@UserName", new { UserName = userName }).FirstOrDefault();
        }
        public int UpdateServiceContactNumber(UpdateLocalUserContactNumber userDetails)
        {
            return _sqliteConn.Execute("UPDATE LinkedUser2 SET ContactNumber=@ContactNumber WHERE UserName=@UserName",
                new { userDetails.UserName, userDetails.ContactNumber });
        }

        public int UpdateServiceContactProvider(string userName)
        {
            // Uses the same clear-then-set order as UpdateActiveUser to move the service-contact
            // flag to rows named userName. An unknown name leaves no row flagged.
            return _sqliteConn.Execute(@"UPDATE LinkedUser2 SET IsServiceContactNumber=0;
             UPDATE LinkedUser2 SET IsServiceContactNumber=1 WHERE UserName=@UserName",
                new { UserName = userName });
        }

        public int RemoveServiceContactProvider(string userName)
        {
            // Clears the flag only on the named rows, whereas UpdateServiceContactProvider clears
            // it on every row first.
            return _sqliteConn.Execute("UPDATE LinkedUser2 SET IsServiceContactNumber=0 WHERE UserName=@UserName",
                new { UserName = userName });
        }

        public void UpdateUserRole(string userPrincipalId, string newRole)
        {
            LocalInstUserRole userRole;
            // An unparsable or null newRole leaves the stored role as it is.
            if (!System.Enum.TryParse(newRole, true, out userRole))
            {
                return;
            }

            // Dapper binds the enum as its integer, which matches how GetFirstAdminUser filters on
            // Role. TryParse ignores case here, so "administrators" matches Administrators, and it
            // also accepts numeric strings.
            _sqliteConn.Query<string>(@"
            UPDATE LinkedUser2 SET Role=@UserRole WHERE PrincipalId=@PrincipalId", new { UserRole = userRole, PrincipalId = userPrincipalId }).FirstOrDefault();
        }
        public int DeleteByUserName(string userName)
        {
            return _sqliteConn.Execute("DELETE FROM LinkedUser2 WHERE UserName=@UserName", new { UserName = userName });
        }
        public int DeleteAll()
        {
            // Empties the table but keeps it in place.
            return _sqliteConn.Execute("DELETE FROM LinkedUser2");
        }

    }
}
