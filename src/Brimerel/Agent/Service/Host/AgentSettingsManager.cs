/*
 * Implements settings changes, the Almanac flag and token conversion over two process-wide
 * holders: ICAgentSettingsInstance for the token, instrument and user settings, and
 * IcAgentSettings.Instance for the active user's name and principal id. LoadSettings fills both
 * holders from the database. Most other methods write the database and the matching holder
 * together, while SetNoActiveUserOnUnregister changes only the holders.
 */
using Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.Logic;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Security;

namespace Brimerel.Agent.Service.Host
{
    /// <summary>
    /// Keeps the agent's one settings state (ICAgentSettingsInstance and IcAgentSettings) in step with
    /// the local database.
    /// </summary>
    public class AgentSettingsManager : IICAgentSettingsManager, IAlmanacStateManager, ITokenUtilityWrapper
    {
        private readonly ILocalAgentDb _localAgentDb;

        public AgentSettingsManager(ILocalAgentDb localAgentDb)
        {
            _localAgentDb = localAgentDb;
        }

        /// <summary>
        /// Read live from the loaded instrument settings, so it depends on LoadSettings or
        /// SetInstrumentSettingsToDefault having set them.
        /// </summary>
        public bool IsAlmanacEnabled => ICAgentSettingsInstance.InstSettings.IsAlmanacEnabled;

        /// <summary>
        /// Loads the registration, the instrument settings and the active user with their settings.
        /// </summary>
        public void LoadSettings()
        {
            // The registration store is not part of ILocalAgentDb, so it is built here on the
            // shared connection for each use.
            ICAgentSettingsInstance.Token = new LocalInstrumentRegistrationDal(_localAgentDb.SQLiteConnection).Get();
            ICAgentSettingsInstance.InstSettings = _localAgentDb.InstSettingsDal.Load();
            var activeUser = _localAgentDb.LinkedUserDal.GetActiveUser();
            // With no active user, the holders get an empty name, a null principal id and default
            // user settings, and loading stops.
            if (activeUser == null)
            {
                SetNoActiveUserOnUnregister();
                return;
            }
            IcAgentSettings.Instance.ActiveSysadexUsername = activeUser.UserName;
            IcAgentSettings.Instance.ActiveSysadexPrincipalId = activeUser.PrincipalId;
            // A null Load result falls back to defaults, so UserSettings is never left null.
            ICAgentSettingsInstance.UserSettings = _localAgentDb.UserSettingsDal.Load(activeUser.UserName) ?? ICAgentUserSettings.Default();
        }

        public void SwitchActiveUser(string userName)
        {
            // The principal id returned by the database update becomes the active one, so the
            // stored and in-memory user come from the same call.
            IcAgentSettings.Instance.ActiveSysadexPrincipalId = _localAgentDb.LinkedUserDal.UpdateActiveUser(userName);
            // A null name is stored as empty, the same as SetNoActiveUserOnUnregister writes.
            IcAgentSettings.Instance.ActiveSysadexUsername = userName ?? string.Empty;
            ICAgentSettingsInstance.UserSettings = _localAgentDb.UserSettingsDal.Load(userName) ?? ICAgentUserSettings.Default();
        }

        public void DeleteTokenOnUnregister()
        {
            // The row is deleted before the in-memory token is cleared, so InstrumentTokenToUnt
            // then returns all-null fields.
            new LocalInstrumentRegistrationDal(_localAgentDb.SQLiteConnection).Delete();
            ICAgentSettingsInstance.Token = null;
        }

        public void SetInstrumentSettingsToDefault()
        {
            // The defaults replace the in-memory settings and are then saved, so a later
            // LoadSettings returns the same values.
            ICAgentSettingsInstance.InstSettings = _localAgentDb.InstSettingsDal.DefaultInstSettings();
            _localAgentDb.InstSettingsDal.Save(ICAgentSettingsInstance.InstSettings);
        }

        public void SetNoActiveUserOnUnregister()
        {
            IcAgentSettings.Instance.ActiveSysadexUsername = string.Empty;
            IcAgentSettings.Instance.ActiveSysadexPrincipalId = null;
            ICAgentSettingsInstance.UserSettings = ICAgentUserSettings.Default();
        }

        /// <summary>The registration as the credentials the cloud asks of the instrument.</summary>
        public AdaptUserNameInstrumentToken InstrumentTokenToUnt()
        {
            // A token object is always returned; with no registration, DeviceId, UserPrincipalId,
            // Username and MasterToken are all null.
            var token = ICAgentSettingsInstance.Token;
            return new AdaptUserNameInstrumentToken
            {
                DeviceId = token?.DeviceId,
                UserPrincipalId = token?.RegisteredByPrincipalId,
                Username = token?.RegisteredByUserName,
                MasterToken = token?.MasterTokenUnencrypted
            };
        }
    }
}
