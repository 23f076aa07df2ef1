using System;

namespace Agent.InstrumentConfigReporter.Acquisition
{
    /// <summary>
    /// Values start at 1, so a default-initialised field (0) matches neither member.
    /// </summary>
    public enum ServerConnectionType
    {
        Disconnected = 1,
        Connected = 2
    }

    public class ServerConnectionEventArgs : EventArgs
    {
        public ServerConnectionType ConnectionType { get; set; }
    }
}
