/*
 * Declares per-user settings rows: insert defaults for a new user, load, update, or delete one
 * user's or all; a null Load means no stored row.
 */
using Brimerel.Agent.Service.Model.Util;

namespace Brimerel.Agent.Service.Contracts.SqLite
{
    /// <summary>Persistence of LocalUserSettingsDal.</summary>
    public interface ILocalUserSettingsDal
    {
        void InsertDefaultSettingsForNewuser(string userName);
        ICAgentUserSettings Load(string userName);
        int Update(string userName, ICAgentUserSettings settings);
        int DeleteSettingsforUser(string userName);
        int DeleteSettingsforAllUsers();
    }
}
