/*
 * Reconciles the instrument's locally linked users with the user list the cloud holds for this
 * instrument's token. When the cloud returns a user list, local users missing from it are deleted
 * along with their settings. If any of those users was active, the active user is switched to the
 * cloud's local admin. When the cloud instead reports that the token is not authorized, the
 * instrument is unregistered and its local state is cleared. Any other outcome, including a result
 * with no user list, leaves local data untouched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Brimerel.Adapt.BaseModel;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.InstrumentConfigReporter;
using Brimerel.Agent.Service.Contracts.Logic;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Security;

namespace Agent.InstrumentConfigReporter.Logic
{
    [ExcludeFromCodeCoverage]
    public class CheckUserAccessManager : ICheckUserAccessManager
    {
        private readonly IGwClientFactory _gwClientFactory;
        private readonly ILocalAgentDb _localAgentDb;
        private readonly IICAgentSettingsManager _icAgentSettingsManager;
        private readonly IInstrumentStatusTimer _instrumentStatusTimer;
        private readonly IProgressNotifier _progressNotifier;
        public CheckUserAccessManager(IGwClientFactory gwClientFactory, ILocalAgentDb localAgentDb,
            IICAgentSettingsManager icAgentSettingsManager, IInstrumentStatusTimer instrumentStatusTimer
            , IProgressNotifier progressNotifier)
        {
            _gwClientFactory = gwClientFactory;
            _localAgentDb = localAgentDb;
            _icAgentSettingsManager = icAgentSettingsManager;
            _instrumentStatusTimer = instrumentStatusTimer;
            _progressNotifier = progressNotifier;
        }

        public void CheckUserAccessValidity()
        {
            // On the Classic platform no check is made.
            if (FeatureToggle.SysadexPlatform == SysadexInstrumentPlatform.Classic)
                return;
            // Set to true once any removed user is marked active. The |= below keeps it true while
            // later users are processed.
            bool adminIsDisconnected = false;
            List<LocalLinkedUser> linkedUsersFromLocalDB = _localAgentDb.LinkedUserDal.ListLinkedUsers().ToList();
            List<string> localLinkedUsers = linkedUsersFromLocalDB.Select(p => p.PrincipalId).ToList();
            // The request is authenticated with the registration token's device id, its
            // registering user and its unencrypted master token.
            var adaptUserNameInstrumentToken = new AdaptUserNameInstrumentToken()
            {
                DeviceId = ICAgentSettingsInstance.Token.DeviceId,
                UserPrincipalId = ICAgentSettingsInstance.Token.RegisteredByPrincipalId,
                Username = ICAgentSettingsInstance.Token.RegisteredByUserName,
                MasterToken = ICAgentSettingsInstance.Token.MasterTokenUnencrypted
            };

            BaseResult<InstSecurityAdapt> instrumentUsersCloudResult = _gwClientFactory.Security_ListInstrumentUsersFromCloud(adaptUserNameInstrumentToken);

            if (instrumentUsersCloudResult.Result != null)
            {
                // A null Users list leaves cloudPrincipales null, and the method then ends without
                // changing anything.
                List<string> cloudPrincipales = instrumentUsersCloudResult.Result.Users?.Select(p => p.PrincipalId).ToList();

                if (cloudPrincipales != null)
                {
                    // Except yields the local principal ids that are absent from the cloud list,
                    // without duplicates. For example, local A, B, C against cloud B, C, D gives
                    // only A.
                    List<string> linkedUsersDisconnectedFromCloud = localLinkedUsers.Except(cloudPrincipales).ToList();
                    foreach (var principleId in linkedUsersDisconnectedFromCloud)
                    {
                        // The name and IsActive come from the first local record with this
                        // principal id, and the delete calls that follow are keyed by that name.
                        var userNameDisconnectedUser = linkedUsersFromLocalDB.Where(p => p.PrincipalId == principleId).Select(p => p.UserName).FirstOrDefault();
                        adminIsDisconnected |= linkedUsersFromLocalDB.Where(p => p.PrincipalId == principleId).Select(p => p.IsActive).FirstOrDefault();
                        _localAgentDb.LinkedUserDal.DeleteByUserName(userNameDisconnectedUser);
                        _localAgentDb.UserSettingsDal.DeleteSettingsforUser(userNameDisconnectedUser);
                        _progressNotifier.RaiseNotify("Agent", "Unliked User " + userNameDisconnectedUser, ProgressNotifyColor.InfoLevelTwo);
                    }

                    // Fetch Instrument Admin user from configured instrument users
                    var instrumentAdminUser = instrumentUsersCloudResult.Result.Users.Where(p => p.UserRole == InstIconUserRole.SysadexLocalAdmin).Select(p => p.UserName).FirstOrDefault();
                    // Switch active user to instrument admin.
                    if (adminIsDisconnected)
                    {
                        // instrumentAdminUser is the first cloud user with the SysadexLocalAdmin
                        // role, or null when no user has that role. That value is passed on as it
                        // is.
                        _icAgentSettingsManager.SwitchActiveUser(instrumentAdminUser);
                        _progressNotifier.RaiseNotify("Agent", "Active User changed to admin " + instrumentAdminUser, ProgressNotifyColor.InfoLevelTwo);
                    }

                    // The unlink and Connected notices are raised whenever a user list arrives,
                    // even when no user was removed.
                    _progressNotifier.RaiseNotifyCloudUnlinkUser();
                    _progressNotifier.RaiseNotifyConnectionStatusEvent(ConnectionType.SYSADEX, ConnectionStatus.Connected);
                    return;
                }
            }
            else if (instrumentUsersCloudResult.ErrorDetail != null && instrumentUsersCloudResult.ErrorDetail.Contains("Instrument token not authorized"))
            {
                // Only an error text containing this phrase leads to unregistering. Other errors
                // fall through with no change.
                _progressNotifier.RaiseNotify("Agent", "Instrument token not authorized", ProgressNotifyColor.Error);
                // The name is read before DeleteTokenOnUnregister so it can still appear in the
                // final notice.
                var instrumentName = ICAgentSettingsInstance.Token.InstrumentName;

                _icAgentSettingsManager.DeleteTokenOnUnregister();
                _progressNotifier.RaiseNotifyConnectionStatusEvent(ConnectionType.SYSADEX, ConnectionStatus.Disconnected_Auth_Issue);
                // The last-seen command id is reset to -1. Alongside this, the serial number,
                // installed software, linked users and buffered messages are cleared and the
                // status timer is stopped.
                _localAgentDb.LocalLastSeenCommandDal.Save(-1);
                _localAgentDb.SerialNumberManualDal.Delete();
                _localAgentDb.LocalInstalledSoftwareDal.DeleteAll();
                _icAgentSettingsManager.SetInstrumentSettingsToDefault();
                _localAgentDb.LinkedUserDal.DeleteAll();
                _icAgentSettingsManager.SetNoActiveUserOnUnregister();
                _instrumentStatusTimer.Stop();
                _localAgentDb.BufferedMessageDal.DeleteAll();
                _localAgentDb.LocalAppStateDal.DeleteExceptAppStateIsInstalled();
                _progressNotifier.RaiseNotify("Agent", "Unregistering Device as user disconnected from platform", ProgressNotifyColor.InfoLevelTwo);
                _progressNotifier.RaiseNotify("Agent", "Instrument '" + instrumentName + "' unregistered successfully", ProgressNotifyColor.InfoLevelTwo);
                _progressNotifier.RaiseNotifyCloudUnlinkUser();
            }
        }
    }
}
