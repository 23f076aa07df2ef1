using System;
using System.Collections.Generic;
using System.IO;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.Util;

namespace Brimerel.Agent.Service.Host
{
    /// <summary>
    /// Writes the module's progress to the console and to agent.log in the settings folder, and
    /// raises the status events that the agent's other parts listen to.
    /// </summary>
    public class ProgressNotifier : IProgressNotifier
    {
        // One lock for every notifier of the process: they append to the same log file.
        private static readonly object LogLock = new object();

        public event Action<ConnectionType, ConnectionStatus> ConnectionStatusChanged;
        public event Action<List<LocalInstrumentConfiguration>> InstConfigChanged;
        public event Action<IsAcquisitionServiceConnected> AcquisitionStatusChanged;
        public event Action CloudUnlinkUser;

        public void RaiseNotify(string source, string message, ProgressNotifyColor color = ProgressNotifyColor.Normal, string detail = null)
        {
            Write($"[{source}] {message}", true);
        }

        public void RaiseNotifyLogOnly(string source, string message)
        {
            Write($"[{source}] {message}", false);
        }

        public void RaiseNotifyVerbose(string verboseCategory, string message)
        {
            Write($"[{verboseCategory}] {message}", false);
        }

        public void RaiseNotifyError(string source, Exception exception, string message, string method)
        {
            Write($"[{source}] ERROR in {method}: {message} {exception}", true);
        }

        public void RaiseNotifyConnectionStatusEvent(ConnectionType connectionType, ConnectionStatus connectionStatus)
        {
            Write($"[Connection] {connectionType}: {connectionStatus}", true);
            ConnectionStatusChanged?.Invoke(connectionType, connectionStatus);
        }

        public void RaiseNotifyInstConfigChangedEvent(List<LocalInstrumentConfiguration> instrumentConfigurations)
        {
            Write($"[InstConfig] configured instruments changed: {instrumentConfigurations?.Count ?? 0}", true);
            InstConfigChanged?.Invoke(instrumentConfigurations);
        }

        public void RaiseNotifyAcquisitionStatusEvent(IsAcquisitionServiceConnected acquisitionServiceConnected)
        {
            Write($"[Acquisition] service connected: {acquisitionServiceConnected?.IsConnected}", true);
            AcquisitionStatusChanged?.Invoke(acquisitionServiceConnected);
        }

        public void RaiseNotifyCloudUnlinkUser()
        {
            Write("[Cloud] user unlinked", true);
            CloudUnlinkUser?.Invoke();
        }

        private void Write(string line, bool toConsole)
        {
            line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}";
            lock (LogLock)
            {
                if (toConsole)
                {
                    Console.WriteLine(line);
                }
                try
                {
                    Directory.CreateDirectory(ICAgentPaths.SettingsPath());
                    File.AppendAllText(Path.Combine(ICAgentPaths.SettingsPath(), "agent.log"), line + Environment.NewLine);
                }
                catch (IOException)
                {
                    // The line is dropped (e.g. the file is open elsewhere): notifications come from
                    // timer threads too, where an exception would end the program.
                }
            }
        }
    }
}
