/*
 * Event arguments that tell ServerConnection subscribers whether the server connected or
 * disconnected.
 */
using System;

namespace Agent.InstrumentConfigReporter.Acquisition
{
    public class ServerConnectionEventArgs : EventArgs
    {
        public ServerConnectionType ConnectionType { get; set; }
    }
}
