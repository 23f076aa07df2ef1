// Stand-in for the Foundation acquisition service client library (outside this program); see README.md.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Newtonsoft.Json;

namespace BrimerelFisher.Foundation.Acquisition
{
    /// <summary>
    /// Receives the service's events. The stand-in polls the state file; each time its content
    /// changes it raises the events the file lists in "Events". The content present when the
    /// monitor is made counts as already seen. Once the file is gone the monitor is disconnected
    /// and so is the connection it watches.
    /// </summary>
    public class AcquisitionMonitor
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);
        private readonly StateFileAcquisition _server;
        private readonly Timer _timer;
        private volatile bool _connected;
        private int _polling;
        private DateTime _lastWriteTime;
        private string _lastContent;

        /// <summary>Prepares the callback channel; the stand-in needs none.</summary>
        public static void InitializePort()
        {
        }

        public AcquisitionMonitor(IAcquisition server, bool listen)
        {
            _server = server as StateFileAcquisition;
            if (_server == null)
            {
                throw new ArgumentException("Not a connection made by AcquisitionService.GetServer.", nameof(server));
            }
            _lastWriteTime = File.GetLastWriteTimeUtc(_server.StatePath);
            _lastContent = File.ReadAllText(_server.StatePath);
            _connected = true;
            if (listen)
            {
                _timer = new Timer(Poll, null, PollInterval, PollInterval);
            }
        }

        public event EventHandler ConfigurationChanged;
        public event EventHandler<DeviceStatusEventArgs> DeviceStatusChanged;
        public event EventHandler<InstrumentEventArgs> Paused;
        public event EventHandler<InstrumentEventArgs> Resumed;
        public event EventHandler<InstrumentEventArgs> SequenceListChanged;
        public event EventHandler<RunEventEventArgs> RunEventNotify;
        public event EventHandler<RunStateEventArgs> RunStateChanged;
        public event EventHandler<SequenceEventArgs> SequenceChanged;
        public event EventHandler<ServiceStateEventArgs> ServiceStateChanged;

        public bool IsConnected
        {
            get { return _connected; }
        }

        public void Disconnect()
        {
            _connected = false;
            _timer?.Dispose();
        }

        private void Poll(object state)
        {
            if (!_connected || Interlocked.Exchange(ref _polling, 1) == 1)
            {
                return;
            }
            try
            {
                if (!File.Exists(_server.StatePath))
                {
                    _server.MarkServiceGone();
                    Disconnect();
                    return;
                }
                var writeTime = File.GetLastWriteTimeUtc(_server.StatePath);
                var content = File.ReadAllText(_server.StatePath);
                if (writeTime == _lastWriteTime && content == _lastContent)
                {
                    return;
                }
                // A file that does not parse is still being written; it is read again next time.
                var foundationState = FoundationState.Parse(content);
                _lastWriteTime = writeTime;
                _lastContent = content;
                foreach (var listed in foundationState.Events)
                {
                    try
                    {
                        Raise(listed, foundationState);
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceError("AcquisitionMonitor: a handler of " + listed.Event + " failed: " + ex);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException)
            {
            }
            catch (Exception ex)
            {
                Trace.TraceError("AcquisitionMonitor: " + ex);
            }
            finally
            {
                Interlocked.Exchange(ref _polling, 0);
            }
        }

        private void Raise(FoundationStateEvent listed, FoundationState state)
        {
            var instrumentName = state.InstrumentName;
            // Ids left out of an event are those of the current run.
            var sequenceId = listed.SequenceId != Guid.Empty ? listed.SequenceId : state.RunState.SequenceId;
            var sampleId = listed.SampleId != Guid.Empty ? listed.SampleId : state.RunState.SampleId;
            switch (listed.Event)
            {
                case "ConfigurationChanged":
                    ConfigurationChanged?.Invoke(this, EventArgs.Empty);
                    break;
                case "DeviceStatusChanged":
                    DeviceStatusChanged?.Invoke(this, new DeviceStatusEventArgs { InstrumentName = instrumentName });
                    break;
                case "Paused":
                    Paused?.Invoke(this, new InstrumentEventArgs { InstrumentName = instrumentName });
                    break;
                case "Resumed":
                    Resumed?.Invoke(this, new InstrumentEventArgs { InstrumentName = instrumentName });
                    break;
                case "SequenceListChanged":
                    SequenceListChanged?.Invoke(this, new InstrumentEventArgs { InstrumentName = instrumentName });
                    break;
                case "RunEvent":
                case "RunEventNotify":
                    if (listed.RunEvent == null)
                    {
                        Trace.TraceWarning("AcquisitionMonitor: RunEvent event without a RunEvent code ignored.");
                        break;
                    }
                    RunEventNotify?.Invoke(this, new RunEventEventArgs
                    {
                        InstrumentName = instrumentName,
                        RunEvent = new RunEventInfo
                        {
                            RunEvent = listed.RunEvent.Value,
                            SequenceId = sequenceId,
                            SampleId = sampleId,
                            IsError = listed.IsError,
                            InstrumentMessage = listed.InstrumentMessage,
                            FailedDeviceNames = listed.FailedDeviceNames
                        }
                    });
                    break;
                case "RunStateChanged":
                    // Without its own RunState the event reports the file's current run state.
                    var runState = listed.RunState == null
                        ? state.RunState
                        : new RunStateInfo { RunState = listed.RunState.Value, SequenceId = sequenceId, SampleId = sampleId };
                    RunStateChanged?.Invoke(this, new RunStateEventArgs { InstrumentName = instrumentName, RunState = runState });
                    break;
                case "SequenceChanged":
                    SequenceChanged?.Invoke(this, new SequenceEventArgs { InstrumentName = instrumentName, SequenceId = sequenceId });
                    break;
                case "ServiceStateChanged":
                    ServiceStateChanged?.Invoke(this, new ServiceStateEventArgs());
                    break;
                default:
                    Trace.TraceWarning("AcquisitionMonitor: unknown event '" + listed.Event + "' ignored.");
                    break;
            }
        }
    }
}
