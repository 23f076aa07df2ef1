// Stand-in for the Foundation acquisition service client library (outside this program); see README.md.
using System;

namespace BrimerelFisher.Foundation.Acquisition
{
    /// <summary>An event of one instrument (Paused, Resumed, SequenceListChanged).</summary>
    public class InstrumentEventArgs : EventArgs
    {
        public string InstrumentName { get; set; }
    }

    public class DeviceStatusEventArgs : InstrumentEventArgs
    {
    }

    public class RunEventEventArgs : InstrumentEventArgs
    {
        public RunEventInfo RunEvent { get; set; }
    }

    public class RunStateEventArgs : InstrumentEventArgs
    {
        public RunStateInfo RunState { get; set; }
    }

    public class SequenceEventArgs : InstrumentEventArgs
    {
        public Guid SequenceId { get; set; }
    }

    /// <summary>The acquisition service was started or shut down.</summary>
    public class ServiceStateEventArgs : EventArgs
    {
    }
}
