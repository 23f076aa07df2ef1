/*
 * Declares the store of users linked to this instrument: insert, lookups by role, name, principal
 * id or service contact, switching the active user, contact and role updates, and deletes.
 */
using System.Collections.Generic;
using Brimerel.Agent.Service.Model.SqliteModel;

namespace Brimerel.Agent.Service.Contracts.SqLite
{
    /// <summary>Persistence of LocalLinkedUserDal.</summary>
    public interface ILocalLinkedUserDal
    {
        int Insert(LocalLinkedUser localLinkedUser);
        LocalLinkedUser GetServiceContactInfo();
        /// <summary>
        /// AgentSettingsManager treats a null result as no active user and resets to default user
        /// settings.
        /// </summary>
        LocalLinkedUser GetActiveUser();
        LocalLinkedUser GetServiceContactUser();
        List<LocalLinkedUser> GetUsersWithContactNumber();
        LocalLinkedUser GetUserServiceContactNumber(string userName);
        LocalLinkedUser GetFirstAdminUser();
        List<LocalLinkedUser> GetAdminUsers(string activeUserName);
        LocalLinkedUser GetUserByPrincipalId(string principalId);
        LocalLinkedUser GetLinkedUserByUserName(string userName);
        List<LocalLinkedUser> ListLinkedUsers();
        /// <summary>
        /// AgentSettingsManager keeps the returned string as the active principal id.
        /// </summary>
        string UpdateActiveUser(string userName);
        int UpdateServiceContactNumber(UpdateLocalUserContactNumber userDetails);
        int UpdateServiceContactProvider(string userName);
        int RemoveServiceContactProvider(string userName);
        void UpdateUserRole(string userPrincipalId, string newRole);
        int DeleteByUserName(string userName);
        int DeleteAll();
    }
}
