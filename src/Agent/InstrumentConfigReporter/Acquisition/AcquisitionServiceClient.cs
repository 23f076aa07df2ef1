/*
 * Keeps one shared connection to the acquisition service and passes its notifications on to
 * subscribers. A timer started by the single instance's constructor calls Heartbeat after 5
 * seconds and then every 15 seconds. Heartbeat retries Init until it succeeds, then probes the
 * server. When the probe throws, Heartbeat drops the old monitor and calls Connect to fetch a new
 * server and monitor. Monitor events go into an event queue and come back through
 * Monitor_HandleQueuedEvents, which raises the matching public event. Query and command methods
 * read the current server under serverLock; when there is none, they either throw IOException or
 * log and return.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Agent.DeviceIdentity; 
using Brimerel.Agent.Service.Model.Util;
using BrimerelFisher.Foundation.Acquisition;
using BrimerelFisher.Foundation.Configuration;

namespace Agent.InstrumentConfigReporter.Acquisition
{
    /// <summary>
    /// The private constructor allows one instance per process, and callers reach it through
    /// GetInstance.
    /// </summary>
    public class AcquisitionServiceClient
    {
        private static AcquisitionServiceClient instance;
        /// <summary>
        /// Guards server, monitor swaps and heartbeat work, so readers see the last value written
        /// by Connect or DisconnectMonitor.
        /// </summary>
        private readonly object serverLock = new object();
        private bool _disposed;
        /// <summary>
        /// Set only by Init after the event queue exists. While it is false, Connect does nothing
        /// and GetDeviceStatus returns an empty array.
        /// </summary>
        private bool _initialized;
        private AcquisitionMonitor monitor;
        private IAcquisition server;
        /// <summary>
        /// Kept in a field so the timer stays referenced and keeps firing for the life of the
        /// instance.
        /// </summary>
        private readonly Timer heartbeat;
        private EventQueue _eventQueue;
        /// <summary>
        /// Set while Connect runs, so a nested call to Connect returns at once instead of starting
        /// a second connection.
        /// </summary>
        private bool _isConnecting;
        private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan HeartbeatInitial = TimeSpan.FromSeconds(5);
        /// <summary>
        /// 6000 ms is longer than the 5-second HeartbeatInitial, so a caller who waits this long
        /// lets the first heartbeat run Init and try to connect.
        /// </summary>
        private static readonly int WaitForFirstHearbeat = 6000; // milliseconds
        const string _ErrorAcqServiceUnavailable = "Acquisition service is unavailable";
        private static readonly object instanceLock = new object();

        private AcquisitionServiceClient()
        {
            // Starting the timer here means the first GetInstance call begins the connect cycle:
            // the first tick comes 5 seconds later, then one every 15 seconds.
            heartbeat = new Timer(HeartbeatTimerCall, null, HeartbeatInitial, HeartbeatInterval);
		}
        /// <summary>
        /// Instance
        /// </summary>
        /// <returns></returns>
        public static AcquisitionServiceClient GetInstance()
        {
            // The lock makes concurrent first calls create just one instance, and so just one
            // heartbeat timer.
            lock (instanceLock)
            {
                if (instance == null)
                    instance = new AcquisitionServiceClient();
                return instance;
            }
		}

        private void Init()
        {
            // Without Foundation installed, Init leaves _initialized false, so the next heartbeat
            // tries again and Connect stays disabled.
            if (!ICAgentSettingsInstance.IsFoundationInstalled)
            {
                return;
            }
            // The port and the event queue must exist before Connect subscribes to monitor events,
            // because each handler posts into _eventQueue.
            AcquisitionMonitor.InitializePort();
            _eventQueue = new EventQueue("Acquisition Service Events", Monitor_HandleQueuedEvents);
            _initialized = true;
        }

        private void Heartbeat(object state)
        {
            lock (serverLock)
            {
                // On the first tick server is still null, so TestConnection throws and the catch
                // performs the initial connect. Later ticks reach the catch only when the probe of
                // a live server fails.
                try
                {
                    if (!_initialized)
                    {
                        Init();
                    }
                    // tests if the connection is valid
                    TestConnection(server);
                }
                catch
                {
                    // Dropping the old monitor first clears server, so a failed Connect leaves
                    // IsConnected false until a later tick succeeds.
                    DisconnectMonitor();
                    Connect();
                }
            }
        }

        private void HeartbeatTimerCall(object state)
        {
            if (_disposed)
                return;

            var acquired = false;
            try
            {
                // TryEnter skips a tick while the previous heartbeat, or another holder of
                // serverLock, is still busy, so slow connects do not pile up timer threads.
                System.Threading.Monitor.TryEnter(serverLock, ref acquired);
                // Heartbeat takes serverLock again on the same thread; Monitor locks are
                // re-entrant, so the nested lock succeeds at once.
                if (acquired)
                    Heartbeat(state);
            }
            finally
            {
                if (acquired)
                    System.Threading.Monitor.Exit(serverLock);
            }

       }

        /// <summary>
        /// Returns the information about the instrument to which the Agent is connected
        /// </summary>
        /// <returns></returns>
        public InstrumentInfo GetInstrumentInfo()
        {
            // Reads the server once. If the connection was dropped or the client disposed, the
            // caller gets an IOException instead of a null dereference, and the queries below
            // follow the same pattern.
            var svc = GetAcquisitionService();
            if (svc == null)
            {
                throw new IOException(_ErrorAcqServiceUnavailable);
            }
            return svc.GetInstrumentInfo(this.InstrumentName);
        }
        /// <summary>
        /// Returns the device states of the instrument to which the Agent is connected
        /// </summary>
        /// <returns></returns>
        public DeviceStatusInfo[] GetDeviceStatus()
        {
            // Before Init succeeds there has been no connection attempt, so this returns an empty
            // array rather than the IOException the other queries throw.
            if(_initialized == false)
            {
                return new DeviceStatusInfo[0];
            }
            var svc = GetAcquisitionService();
            if (svc == null)
            {
                throw new IOException(_ErrorAcqServiceUnavailable);
            }
            return svc.GetDeviceStatus(this.InstrumentName);
        }
        /// <summary>
        /// Returns the current state of the instrument to which the Agent is connected
        /// </summary>
        /// <returns></returns>
        public RunStateInfo GetRunStateInfo()
        {
            var svc = GetAcquisitionService();
            if (svc == null)
            {
                throw new IOException(_ErrorAcqServiceUnavailable);
            }
			return svc.GetRunStateInfo(this.InstrumentName);
        }
        /// <summary>
        /// Returns the Sequence IDs for all the sequences in the queue on the instrument to which the Agent is connected
        /// </summary>
        /// <returns></returns>
        public Guid[] GetSequenceQueue()
        {
            if (_initialized == false)
            {
                // Sleeps once and does not check again; if the first heartbeat has not connected
                // by then, the null check below throws.
                Thread.Sleep(WaitForFirstHearbeat);
            }
            var svc = GetAcquisitionService();
            if (svc == null)
            {
                throw new IOException(_ErrorAcqServiceUnavailable);
            }
            return svc.GetSequenceQueue(this.InstrumentName);
        }
        /// <summary>
        /// An array of instrument names to which the Agent is connected
        /// </summary>
        /// <returns></returns>
        public string[] GetInstrumentNames()
        {
            var svc = GetAcquisitionService();
            if (svc == null)
            {
                throw new IOException(_ErrorAcqServiceUnavailable);
            }
            return svc.GetInstrumentNames();
        }

        /// <summary>
        /// Returns requested instrument sequence
        /// </summary>
        /// <returns></returns>
        public AcquisitionSequence GetSequence(Guid sequenceId)
        {
            var svc = GetAcquisitionService();
            if (svc == null)
            {
                throw new IOException(_ErrorAcqServiceUnavailable);
            }
            return svc.GetSequence(InstrumentName, sequenceId);
        }

        /// <summary>
        /// Returns True if the instrument to which the Agent is connected is now in Pause state
        /// </summary>
        /// <returns></returns>
        public bool IsPaused()
        {
            var svc = GetAcquisitionService();
            if (svc == null)
            {
                throw new IOException(_ErrorAcqServiceUnavailable);
            }
            return svc.IsPaused(this.InstrumentName);
        }

        /// <summary>
        /// Returns True if instrument is connected
        /// </summary>
        public bool IsConnected
        {
            get
            {
                // Taking the lock gives a consistent view of server as set by Connect and cleared
                // by DisconnectMonitor.
                lock (serverLock)
                {
                    return (server != null);
                }
            }
        }

        // protected
        protected IAcquisition GetAcquisitionService()
        {
            // After disposal every caller is told there is no service, whatever server still
            // holds.
            if (_disposed)
                return null;

            lock (serverLock)
            {
                return server;
            }
        }

        private void TestConnection(IAcquisition server)
        {
            if (_disposed)
                return;

            if (server == null)
            {
                throw new Exception("server");
            }
            // Reading DefaultInstrumentName makes a call on the server object. Any exception it
            // throws goes to the caller's catch, which reconnects in Heartbeat or cleans up in
            // Connect.
            var name = server.DefaultInstrumentName;
        }
       
        // connect and create monitor
        protected virtual void Connect()
        {
            // Without Init there is no event queue for the monitor's events.
            if (_disposed || !_initialized)
                return;

            // Checked separately from the guard above, so a call made while a connect is already
            // under way returns instead of building a second monitor.
            if (_isConnecting)
            {
                return;
            }
            _isConnecting = true;
            try
            {
                // server is assigned before the probe, so if the probe or the monitor setup
                // throws, the catch relies on DisconnectMonitor to set it back to null.
                server = AcquisitionService.GetServer();
                TestConnection(server);

                // Each connection gets a new monitor; Heartbeat's catch has already disconnected
                // the old one before Connect ran.
                monitor = new AcquisitionMonitor(server, true);
                // Removing each handler before adding it keeps it attached at most once to this
                // monitor.
                monitor.ConfigurationChanged -= Monitor_ConfigurationChanged;
                monitor.ConfigurationChanged += Monitor_ConfigurationChanged;
                monitor.DeviceStatusChanged -= Monitor_DeviceStatusChanged;
                monitor.DeviceStatusChanged += Monitor_DeviceStatusChanged;
                monitor.Paused -= Monitor_Paused;
                monitor.Paused += Monitor_Paused;
                monitor.Resumed -= Monitor_Resumed;
                monitor.Resumed += Monitor_Resumed;
                monitor.RunEventNotify -= Monitor_RunEventNotify;
                monitor.RunEventNotify += Monitor_RunEventNotify;
                monitor.RunStateChanged -= Monitor_RunStateChanged;
                monitor.RunStateChanged += Monitor_RunStateChanged;
                monitor.SequenceChanged -= Monitor_SequenceChanged;
                monitor.SequenceChanged += Monitor_SequenceChanged;
                monitor.SequenceListChanged -= Monitor_SequenceListChanged;
                monitor.SequenceListChanged += Monitor_SequenceListChanged;
                monitor.ServiceStateChanged -= Monitor_ServiceStateChanged;
                monitor.ServiceStateChanged += Monitor_ServiceStateChanged;

                // fire server connection event (when connection established)
                SendServerConnectionEvent(true);
                // Connected was raised synchronously above, on the timer thread with serverLock
                // held, so a subscriber that blocks delays heartbeats and every reader of server.
                // The flag is cleared on both paths so a later heartbeat can try again.
                _isConnecting = false;
			}
			catch (Exception)
            {
                // NOTE: normal response when service is unavailable.
                _isConnecting = false;
                // Clears any server fetched before the failure. A lost-connection event goes out
                // only if a monitor had already been created.
                this.DisconnectMonitor();
            }
        }
        /// <summary>
        /// Used internally to get rid of the monitor
        /// </summary>
        protected virtual void DisconnectMonitor()
        {
            if (_disposed)
                return;

            // destroy monitor to clean up older monitor...
            if (monitor != null)
            {
                // Handlers are removed first so the old monitor's events no longer reach
                // _eventQueue once the loss has been reported.
                try
                {
                    monitor.ConfigurationChanged -= Monitor_ConfigurationChanged;
                    monitor.DeviceStatusChanged -= Monitor_DeviceStatusChanged;
                    monitor.Paused -= Monitor_Paused;
                    monitor.Resumed -= Monitor_Resumed;
                    monitor.RunEventNotify -= Monitor_RunEventNotify;
                    monitor.RunStateChanged -= Monitor_RunStateChanged;
                    monitor.SequenceChanged -= Monitor_SequenceChanged;
                    monitor.SequenceListChanged -= Monitor_SequenceListChanged;
                    monitor.ServiceStateChanged -= Monitor_ServiceStateChanged;

                    // fire server connection event (when connection lost)
                    SendServerConnectionEvent(false);

                    // Disconnect is called only when the monitor reports a live connection. Any
                    // failure in this block is swallowed, so monitor is still set to null below.
                    if (monitor.IsConnected) monitor.Disconnect();
                }
                catch
                {
                    // NOTE: normal to get error here, just dispose and move on
                }
                monitor = null;
            }
            // server is cleared even when there was no monitor; this is what makes IsConnected
            // false and GetAcquisitionService return null.
            server = null;
        }

        /// <summary>
        /// Returns the name of the instrument to which the Agent is connected
        /// </summary>
        public string InstrumentName
        {
            get
            {
				// Falls back to Unknown when there is no server or reading the name throws, and
				// the service calls pass that value on as the instrument name.
				string name = "Unknown";
                var svc = GetAcquisitionService();
                if (svc != null)
                {
                    try
                    {
                        name = svc.DefaultInstrumentName;
                    }
                    catch (Exception)
                    {
                    }
                }
                return name;
            }
		}

        public bool SubmitSequence(AcquisitionSequence sequence, bool isHighPriority, bool enforceUser, CfrAuditData auditData)
        {
            // SubmitSequence, Pause, Resume and Stop log and return when there is no service, and
            // GetSample just returns null, where the queries above throw.
            var svc = GetAcquisitionService();
            if (svc == null)
            {
                LogErrors(_ErrorAcqServiceUnavailable);
                return false;
            }
            return svc.SubmitSequence(InstrumentName, sequence, isHighPriority, enforceUser, auditData);
		}
        public AcquisitionSample GetSample(Guid sequenceId, Guid sampleId)
        {

            var svc = GetAcquisitionService();
            if (svc == null)
            {
                return null;
            }
            return svc.GetSample(InstrumentName, sequenceId, sampleId);
		}
        /// <summary>
        /// Pause
        /// </summary>
        public void Pause()
        {
            var svc = GetAcquisitionService();
            if (svc == null)
            {
                LogErrors(_ErrorAcqServiceUnavailable);
                return;
            }
            svc.Pause(this.InstrumentName);
		}
        /// <summary>
        /// Resume
        /// </summary>
        public void Resume()
        {
            var svc = GetAcquisitionService();
            if (svc == null)
            {
                LogErrors(_ErrorAcqServiceUnavailable);
                return;
            }
            svc.Resume(this.InstrumentName);
        }

        /// <summary>
        /// Stop
        /// </summary>
        public void Stop()
        {
            var svc = GetAcquisitionService();
            if (svc == null)
            {
                LogErrors(_ErrorAcqServiceUnavailable);
                return;
            }
            svc.StopRun(this.InstrumentName);
        }


        // EVENTS
        /// <summary>
		/// Connection to server event
		/// </summary>
		public event EventHandler<ServerConnectionEventArgs> ServerConnection;

		private void SendServerConnectionEvent(bool connected)
        {
            // Only a lost connection is logged; a new connection is just announced.
            if(connected == false)
            {
                LogErrors("Lost connection to server.");
            }
			// Copying the delegate first means a subscriber removed on another thread between the
			// check and the call cannot cause a null invocation.
			var h = ServerConnection;
			if (h != null)
			{
				h(this, new ServerConnectionEventArgs() { ConnectionType = (connected) ? ServerConnectionType.Connected : ServerConnectionType.Disconnected });
			}
		}
        /// <summary>
        /// Device Status event
        /// </summary>
        public event EventHandler<DeviceStatusEventArgs> DeviceStatusChanged;

		/// <summary>
		/// Each monitor handler posts the event's enum name and its arguments to _eventQueue
		/// instead of raising the public event. Subscribers therefore run when the queue delivers
		/// the message to Monitor_HandleQueuedEvents, not inside the monitor's callback, and
		/// nothing is posted after disposal.
		/// </summary>
		private void Monitor_ConfigurationChanged(object sender, EventArgs e)
        {
            if (_disposed)
                return;
            _eventQueue.PostEvent(new NotificationEventPubSubMessage(AcquisitionMonitorEventTypes.ConfigurationChanged.ToString(), e));
        }
        private void Monitor_RunStateChanged(object sender, RunStateEventArgs e)
        {
            if (_disposed)
                return;
            _eventQueue.PostEvent(new NotificationEventPubSubMessage(AcquisitionMonitorEventTypes.RunStateChanged.ToString(), e));
        }
        private void Monitor_DeviceStatusChanged(object sender, DeviceStatusEventArgs e)
        {
			if (_disposed)
				return;
			_eventQueue.PostEvent(new NotificationEventPubSubMessage(AcquisitionMonitorEventTypes.DeviceStatusChanged.ToString(), e));
        }
        private void Monitor_RunEventNotify(object sender, RunEventEventArgs e)
        {
            if (_disposed)
                return;
            _eventQueue.PostEvent(new NotificationEventPubSubMessage(AcquisitionMonitorEventTypes.RunEventNotify.ToString(), e));
        }
        private void Monitor_Paused(object sender, InstrumentEventArgs e)
        {
            if (_disposed)
                return;
            _eventQueue.PostEvent(new NotificationEventPubSubMessage(AcquisitionMonitorEventTypes.Paused.ToString(), e));
        }
        private void Monitor_Resumed(object sender, InstrumentEventArgs e)
        {
            if (_disposed)
                return;
            _eventQueue.PostEvent(new NotificationEventPubSubMessage(AcquisitionMonitorEventTypes.Resumed.ToString(), e));
        }
        private void Monitor_SequenceChanged(object sender, SequenceEventArgs e)
        {
            if (_disposed)
                return;
            _eventQueue.PostEvent(new NotificationEventPubSubMessage(AcquisitionMonitorEventTypes.SequenceChanged.ToString(), e));
        }
        private void Monitor_ServiceStateChanged(object sender, ServiceStateEventArgs e)
        {
            if (_disposed)
                return;
            _eventQueue.PostEvent(new NotificationEventPubSubMessage(AcquisitionMonitorEventTypes.ServiceStateChanged.ToString(), e));
        }
        private void Monitor_SequenceListChanged(object sender, InstrumentEventArgs e)
        {
            if (_disposed)
                return;
            _eventQueue.PostEvent(new NotificationEventPubSubMessage(AcquisitionMonitorEventTypes.SequenceListChanged.ToString(), e));
        }
        /// <summary>
        /// Turns a queued message back into a public event. For example, the name "Paused" parses
        /// to AcquisitionMonitorEventTypes.Paused, which raises Paused with the stored arguments
        /// cast to InstrumentEventArgs.
        /// </summary>
        private void Monitor_HandleQueuedEvents(object msgObj)
        {
            var message = msgObj as NotificationEventPubSubMessage;
            if (message == null)
                return;
            var eventType = AcquisitionMonitorEventTypes.None;
            try
            {
                // A name that does not parse leaves eventType at None, and the message is dropped
                // below.
                eventType = (AcquisitionMonitorEventTypes)Enum.Parse(typeof(AcquisitionMonitorEventTypes), message.EventId);
            }
            catch { }

            if (eventType == AcquisitionMonitorEventTypes.None)
                return;

            switch (eventType)
            {
                // Each branch casts the stored arguments with as, so a subscriber receives null
                // arguments if the stored object is of another type.
                case AcquisitionMonitorEventTypes.ServerConnection:
					var hsc = ServerConnection;
					if (hsc != null)
					{
						hsc(this, message.EventArgs as ServerConnectionEventArgs);
					}
					break;
                case AcquisitionMonitorEventTypes.ConfigurationChanged:
                    var hcc = ConfigurationChanged;
                    if (hcc != null)
                    {
                        hcc(this, message.EventArgs as EventArgs);
                    }
                    break;
                case AcquisitionMonitorEventTypes.DeviceStatusChanged:
                    var hdsc = DeviceStatusChanged;
                    if (hdsc != null)
                    {
                        hdsc(this, message.EventArgs as DeviceStatusEventArgs);
                    }
                    break;
                case AcquisitionMonitorEventTypes.Paused:
                    var hp = Paused;
                    if (hp != null)
                    {
                        hp(this, message.EventArgs as InstrumentEventArgs);
                    }
                    break;
                case AcquisitionMonitorEventTypes.Resumed:
                    var hr = Resumed;
                    if (hr != null)
                    {
                        hr(this, message.EventArgs as InstrumentEventArgs);
                    }
                    break;
                case AcquisitionMonitorEventTypes.RunEventNotify:
                    var hren = RunEventNotify;
                    if (hren != null)
                    {
                        hren(this, message.EventArgs as RunEventEventArgs);
                    }
                    break;
                case AcquisitionMonitorEventTypes.RunStateChanged:
                    var hrsc = RunStateChanged;
                    if (hrsc != null)
                    {
                        hrsc(this, message.EventArgs as RunStateEventArgs);
                    }
                    break;
                case AcquisitionMonitorEventTypes.SequenceChanged:
                    var hsch = SequenceChanged;
                    if (hsch != null)
                    {
                        hsch(this, message.EventArgs as SequenceEventArgs);
                    }
                    break;
                case AcquisitionMonitorEventTypes.SequenceListChanged:
                    var hscl = SequenceListChanged;
                    if (hscl != null)
                    {
                        hscl(this, message.EventArgs as InstrumentEventArgs);
                    }
                    break;
                case AcquisitionMonitorEventTypes.ServiceStateChanged:
                    var hscs = ServiceStateChanged;
                    if (hscs != null)
                    {
                        hscs(this, message.EventArgs as ServiceStateEventArgs);
                    }
                    break;

                default:
                    break;
            }
        }
        /// <summary>
        /// Configuration Changed event
        /// </summary>
        public event EventHandler ConfigurationChanged;
        /// <summary>
        /// Paused event
        /// </summary>
        public event EventHandler<InstrumentEventArgs> Paused;
        /// <summary>
        /// Resumed event
        /// </summary>
        public event EventHandler<InstrumentEventArgs> Resumed;
        /// <summary>
        /// Notification event
        /// </summary>
        public event EventHandler<RunEventEventArgs> RunEventNotify;
        /// <summary>
        /// New state of the instrument has be reported
        /// </summary>
        public event EventHandler<RunStateEventArgs> RunStateChanged;
        /// <summary>
        /// Sequence State Changed event
        /// </summary>
        public event EventHandler<SequenceEventArgs> SequenceChanged;
        /// <summary>
        /// Sequence List Changed event
        /// </summary>
        public event EventHandler<InstrumentEventArgs> SequenceListChanged;
        /// <summary>
        /// Service State Changed event, reports when the Service has been Started of shut Down
        /// </summary>
        public event EventHandler<ServiceStateEventArgs> ServiceStateChanged;

        private void LogErrors(string errorString)
        {
            var newTask = Task.Factory.StartNew(() =>
            {
            });
        }
    }
}
