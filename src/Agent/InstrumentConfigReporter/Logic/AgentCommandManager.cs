/*
 * Dispatches the remote instrument commands carried in an UpdateInstrumentStateResponse to
 * per-type handlers held in a dictionary that the constructor builds. ProcessCommands first
 * records the id of the last message. For each command it then skips acquisition requests,
 * announces the rest, and compares the command's Unix request time with the current UTC time.
 * Commands inside the timeout window are started asynchronously on their handler. Late ones are
 * reported as failed, and late service bundle requests are also written to the logbook and given a
 * failed execution status. A late user access command is the exception: it still runs the same
 * access check, directly and without a timeout report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.InstrumentConfigReporter;
using Brimerel.Agent.Service.Contracts.ServiceBundle;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Basic;
using Brimerel.ICSCommon.Model.Inst;

namespace Agent.InstrumentConfigReporter.Logic
{
    public class AgentCommandManager : IAgentCommandManager
    {
        /// <summary>
        /// Window in minutes between a command's request time and now. A command whose age,
        /// truncated to whole minutes, is greater than this is reported as timed out instead of
        /// being run.
        /// </summary>
        private static int CommandTimeoutMinutes = 5;
        /// <summary>
        /// Maps each command type to its handler. A type missing from this map makes the lookup in
        /// ProcessCommands throw, and the catch block there reports it.
        /// </summary>
        private readonly Dictionary<CommandType, Action<InstCommand>> _handlers;
        private readonly IServiceBundleManager _serviceBundleManager;
        private readonly IAcquisitionListener _acquisitionListener;
        private readonly IServiceBundleLogbookManager _serviceBundleLogbookManager;
        private readonly ICheckUserAccessManager _checkUserAccessManager;
        private readonly IProgressNotifier _progressNotifier;
        private readonly ILocalAgentDb _localAgentDb;
        private string EventSource { get; } = "AgentCommandManager";
        public AgentCommandManager(IServiceBundleManager serviceBundleManager, IAcquisitionListener acquisitionListener
            , IServiceBundleLogbookManager serviceBundleLogbookManager
            , ICheckUserAccessManager checkUserAccessManager
            , IProgressNotifier progressNotifier
            , ILocalAgentDb localAgentDb)
        {
            _serviceBundleManager = serviceBundleManager;
            _acquisitionListener = acquisitionListener;
            _serviceBundleLogbookManager = serviceBundleLogbookManager;
            _checkUserAccessManager = checkUserAccessManager;
            _progressNotifier = progressNotifier;
            _localAgentDb = localAgentDb;

            // Only these four command types can be dispatched. ProcessUserAccess and
            // ProcessUserAccessMonitor both end in the same access check.
            _handlers = new Dictionary<CommandType, Action<InstCommand>>
            {
               { CommandType.Acquisition, ProcessAcquisitionCommand }
               ,{ CommandType.CommandNone, ProcessCommandNone }
               ,{ CommandType.ServiceBundleRequest, ProcessUploadServiceBundleRequest }
               ,{ CommandType.UserAccess, ProcessUserAccess }
            };
        }

        public void ProcessCommands(UpdateInstrumentStateResponse updateResponse)
        {
            // A null response, a null list or an empty list returns at once, so nothing is
            // announced and the saved last-seen command id stays as it was.
            if (updateResponse?.InstCommandMessages == null || updateResponse.InstCommandMessages.Count == 0)
            {
                return;
            }

            _progressNotifier.RaiseNotify(EventSource, "InstCommandMessages not null", ProgressNotifyColor.Info);
            // The last message's id is saved before any command runs, so it is recorded even if a
            // later command throws or times out.
            _localAgentDb.LocalLastSeenCommandDal.Save(updateResponse.InstCommandMessages.Last().Id.MessageId);
            foreach (var instCommandMessage in updateResponse.InstCommandMessages)
            {
                // Acquisition commands are announced as disabled and skipped here, before the
                // timeout check, so they are not dispatched from this loop.
                if (instCommandMessage.InstCommand?.Type == CommandType.Acquisition)
                {
                    _progressNotifier.RaiseNotify(EventSource, "Remote acquisition command recieved, but remote commands are disabled", ProgressNotifyColor.Info);
                    continue;
                }

                // Every command type except user access is announced with its summary, its
                // requester and the local operator.
                if (instCommandMessage.InstCommand?.Type != CommandType.UserAccess)
                {
                    _progressNotifier.RaiseNotify("Agent", "Remote command received: '" + instCommandMessage.InstCommand?.Data.SummaryDisplay() + "'. Requested by:" + instCommandMessage.InstCommand?.RequestedBy + ", Local Operator:" + ICAgentSettingsInstance.ActiveSysadexUsername, ProgressNotifyColor.Info);
                }

                try
                {
                    var utcTime = DateTime.UtcNow;
                    _progressNotifier.RaiseNotify(EventSource, $"The current UTC time noted: '{utcTime}'.", ProgressNotifyColor.InfoLevelTwo);

                    // RequestedTime is a Unix timestamp, converted to a UTC DateTime so it can be
                    // subtracted from utcTime. A null InstCommand throws here and lands in the
                    // catch block.
                    var requestedUtcDate = UnixTimeUtil.UnixTimeStampToDateTime(instCommandMessage.InstCommand.RequestedTime);
                    _progressNotifier.RaiseNotify(EventSource, $"The time we received the instcommand: '{instCommandMessage.InstCommand.RequestedTime}'", ProgressNotifyColor.InfoLevelTwo);
                    _progressNotifier.RaiseNotify(EventSource, $"The requestedUtcDate time: '{requestedUtcDate}'", ProgressNotifyColor.InfoLevelTwo);

                    // Casting to long drops the fraction: a request 7.9 minutes old gives 7, and
                    // one 5.9 minutes old gives 5. A request time ahead of the local clock gives a
                    // negative value.
                    var minutesAgo = (long)(utcTime - requestedUtcDate).TotalMinutes;
                    _progressNotifier.RaiseNotify(EventSource, $"The time difference noted: '{utcTime - requestedUtcDate}'", ProgressNotifyColor.InfoLevelTwo);
                    _progressNotifier.RaiseNotify(EventSource, $"The minutes ago noted: '{minutesAgo}'", ProgressNotifyColor.InfoLevelTwo);

                    //This is Check User Access case, do not timeout as it is configured in platform to periodically check for user access, so even 1 hour back act on it.
                    bool timeout = minutesAgo > Math.Abs(TimeSpan.FromMinutes(CommandTimeoutMinutes).TotalMinutes);
                    // The test is strictly greater than 5 minutes, so an age of 7 times out and an
                    // age of 5 does not. Negative ages never time out.
                    if (timeout == false)
                    {
                        // BeginInvoke starts the handler asynchronously, so the loop does not wait
                        // for it, and exceptions thrown inside the handler do not reach this try
                        // block. The acquisition and service bundle handlers catch their own
                        // errors.
                        _handlers[instCommandMessage.InstCommand.Type].BeginInvoke(instCommandMessage.InstCommand, null, null);
                    }
                    else //timed out
                    {
                        //not logging for UserAccess, unless user disconnected.
                        if (instCommandMessage.InstCommand?.Type == CommandType.UserAccess)
                        {
                            // A late user access command still runs the access check, here
                            // synchronously, and skips the timeout report below.
                            ProcessUserAccessMonitor();
                            continue;
                        }

                        _progressNotifier.RaiseNotify(EventSource, $"The timeout period recorded: '{timeout}'", ProgressNotifyColor.InfoLevelTwo);

                        //command timed out
                        _progressNotifier.RaiseNotify(EventSource, "Agent Command not for Check User Access", ProgressNotifyColor.Info);
                        var instCurrentTime = DateTime.Now;
                        // Rebuilds the request time on the local clock by subtracting the
                        // whole-minute age from local now. For example, a minutesAgo of 7 at a
                        // local time of 10:30 shows a requested time of 10:23.
                        var instRequestTime = instCurrentTime.AddMinutes(-minutesAgo);
                        var milestoneMessage =
                            instCommandMessage.InstCommand.Data.SummaryDisplay() +
                            " was unsuccessful due to command timeout. Please make sure that the local Instrument PC clock is correct and then submit request again. ";
                        // minutesAgo is a whole number, so the 0.# format prints it without a
                        // fraction.
                        var logMessage = $"\nCommand timeout limit:{CommandTimeoutMinutes} minutes, Local time:{instCurrentTime:MM/dd/yyyy HH:mm:ss}, Requested time:{instRequestTime:MM/dd/yyyy HH:mm:ss} ({minutesAgo:0.#} minutes ago)";
                        _progressNotifier.RaiseNotify("Agent", milestoneMessage + logMessage, ProgressNotifyColor.Error);
                        // Only service bundle requests also get a logbook entry and a Failed
                        // execution status, both carrying the timeout message, and the logbook
                        // entry also carries the requester's name and principal id.
                        if (instCommandMessage.InstCommand?.Type == CommandType.ServiceBundleRequest)
                        {
                            _serviceBundleLogbookManager.AddLogBookEntryForSBUpload(ShareWithServiceType.Undefined, milestoneMessage, new UploadData
                            {
                                ServiceBundleRequestedByUserName = instCommandMessage.InstCommand?.RequestedBy,
                                ServiceBundleRequestedByPrincipalId = instCommandMessage.InstCommand?.RequestedByPrincipalId
                            });
                            _serviceBundleLogbookManager.SendExecutionStatus(ServiceBundleState.Failed, ShareWithServiceType.Undefined, null, null,
                                milestoneMessage);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Errors from reading the time, from the handler lookup or from the timeout
                    // reporting are reported for that command, and the loop moves on to the next
                    // message.
                    _progressNotifier.RaiseNotifyError("Agent", e, "Error while executing instrument Command", nameof(ProcessCommands));
                }
            }
        }

        /// <summary>
        /// Reached for CommandNone commands inside the timeout window. It only raises a warning.
        /// </summary>
        private void ProcessCommandNone(InstCommand instCommand)
        {
            _progressNotifier.RaiseNotify("Agent", "Unable to process command, type is none.", ProgressNotifyColor.Warning);
        }
        private void ProcessAcquisitionCommand(InstCommand command)
        {
            try
            {
                // With no acquisition listener, nothing is run and a notice is raised.
                if (_acquisitionListener == null)
                {
                    _progressNotifier.RaiseNotify("Agent", $"Remote command executed not executed: AcquisitionListener is null", ProgressNotifyColor.Success);
                    return;
                }
                var data = command.Data;
                // Only Pause, Resume and Stop act on the listener. Any other value runs nothing
                // but still reaches the success notice below.
                switch (data.AcquisitionCommand)
                {
                    case AcquisitionCommand.Pause:
                        _acquisitionListener.Pause();
                        break;

                    case AcquisitionCommand.Resume:
                        _acquisitionListener.Resume();
                        break;

                    case AcquisitionCommand.Stop:
                        _acquisitionListener.Stop();
                        break;
                }
                _progressNotifier.RaiseNotify("Agent", $"Remote command executed: Acquisition {data.AcquisitionCommand}", ProgressNotifyColor.Success);
            }
            catch (Exception e)
            {
                _progressNotifier.RaiseNotifyError("Agent", e, null, nameof(ProcessAcquisitionCommand));
            }
        }
        private void ProcessUploadServiceBundleRequest(InstCommand command)
        {
            try
            {
                var data = command.Data;
                // Data and its ServiceBundleRequest are dereferenced here, before the null checks
                // in the branch below, so a missing one throws and is reported by the catch block.
                var serviceBundle = new Brimerel.Agent.Service.Model.General.ServiceBundleArgs
                {
                    RequestTargetDay = data.ServiceBundleRequest.RequestTargetDay,
                    Testing_ThrowException = data.ServiceBundleRequest.Testing_ThrowException,
                    Testing_ThrowTngWarning = data.ServiceBundleRequest.Testing_ThrowTngWarning,
                    Testing_ThrowQEWarning = data.ServiceBundleRequest.Testing_ThrowQEWarning,
                    Testing_ThrowSiiWarning = data.ServiceBundleRequest.Testing_ThrowSiiWarning
                };
                // A 1S signature request passes its SignatureBroadcastQueueId to the generator.
                // Any other request passes an empty string in that position, with all other
                // arguments the same.
                if (command.Data != null && command.Data.ServiceBundleRequest != null && command.Data.ServiceBundleRequest.Is1SSignature)
                {
                    _progressNotifier.RaiseNotify(EventSource, "1S Event is true", ProgressNotifyColor.Info);
                    _serviceBundleManager.GenerateServiceBundleRequest(serviceBundle, command?.RequestedBy, command?.RequestedByPrincipalId, null, null, false, true, null,null,
                        ShareWithServiceType.Undefined, null, command.Data.ServiceBundleRequest.SignatureBroadcastQueueId);
                }
                else
                {
                    _serviceBundleManager.GenerateServiceBundleRequest(serviceBundle, command.RequestedBy, command.RequestedByPrincipalId, null, null, false, true, null,null
                        , ShareWithServiceType.Undefined, null, "");
                }
                

                // Raised only after GenerateServiceBundleRequest returns, so an exception from
                // that call skips this notice.
                _progressNotifier.RaiseNotify("Agent", "Remote command executing: Upload Service Bundle", ProgressNotifyColor.Success);
            }
            catch (Exception e)
            {
                _progressNotifier.RaiseNotifyError("Agent", e, null, nameof(ProcessUploadServiceBundleRequest));
            }
        }
        /// <summary>
        /// The command's content is not used. The handler only runs the access check.
        /// </summary>
        private void ProcessUserAccess(InstCommand command)
        {
            _checkUserAccessManager.CheckUserAccessValidity();
        }

        /// <summary>
        /// Public entry to the same check. ProcessCommands calls it for late user access commands.
        /// </summary>
        public void ProcessUserAccessMonitor()
        {
            _checkUserAccessManager.CheckUserAccessValidity();
        }
    }
}
