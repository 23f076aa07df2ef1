using System;
using System.Threading;
using Brimerel.Agent.Service.Contracts.InstrumentConfigReporter;
using Brimerel.Agent.Service.Model.Util;

namespace Agent.InstrumentConfigReporter.Acquisition
{
    /// <summary>
    ///   instrument status timer manages polling times for checking instrument status
    /// </summary>
    public class InstrumentStatusTimer : IInstrumentStatusTimer, IDisposable
    {
        /// <summary>
        ///  Raised when timer triggers, default once every minute
        /// </summary>
        public event EventHandler OnInstrumentStatusTimerTrigger;

        /// <summary>
        /// Default Constructor
        /// </summary>
        public InstrumentStatusTimer()
        {
        }

        /// <summary>
        /// Initialize the timer; it stays paused until triggered
        /// </summary>
        public void Initialize()
        {
            // The timer is created paused; nothing polls until TriggerNow or Change starts it.
            if (_instrumentTimer == null || _disposed)
            {
                _instrumentTimer = new Timer(InstrumentStatusTimerCall, null /* state*/,
                    Timeout.InfiniteTimeSpan /* dueTime */,
                    Timeout.InfiniteTimeSpan /* period */); // start the timer manually to trigger immediately
            }
        }

        /// <summary>
        /// Trigger the timer now.  Used when a command is received
        /// </summary>
        public void TriggerNow()
        {
            // IsTimerRunning is set before the dispose check, so after dispose the flag can be
            // true while no timer runs.
            if (!IsTimerRunning)
            {
                IsTimerRunning = true;
                if (_disposed)
                {
                    return;
                }
                _instrumentTimer.Change(TimeSpan.Zero, Timeout.InfiniteTimeSpan);                
            }
        }

        /// <summary>
        /// Manage the states of the instrument timer
        /// </summary>
        /// <param name="instrumentIsRunning"></param>
        public void Change(bool instrumentIsRunning)
        {
            if (_disposed)
            {
                return;
            }
            if (instrumentIsRunning != _instrumentIsRunning)
            {
                _instrumentIsRunning = instrumentIsRunning;
                if (instrumentIsRunning)
                {
                    IsTimerRunning = true;
                    // The first tick comes one second after the instrument starts running; a
                    // change to not running does not stop the timer.
                    _instrumentTimer.Change(TimeSpan.FromSeconds(1), Timeout.InfiniteTimeSpan);
                }
            }
        }

        /// <summary>
        /// Stop the timer
        /// </summary>
        public void Stop()
        {
            if (IsTimerRunning)
            {
                IsTimerRunning = false;
                if (_disposed)
                {
                    return;
                }
                // Infinite due time and period pause the timer without disposing it, so TriggerNow
                // can restart it.
                _instrumentTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan); // paused no further state evaluation until triggered again
            }
        }

        /// <summary>
        /// Selects the active polling interval when true, the idle interval otherwise
        /// </summary>
        public bool IsRunStateActive { get; set; }

        /// <summary>
        /// Fire the event when the timer expires, polling interval default = every 60 seconds
        /// </summary>
        /// <param name="state"></param>
        private void InstrumentStatusTimerCall(object state)
        {
            // fire the event, caller sets IsRunStateActive to choose the next polling interval
            if (_disposed)
            {
                return;
            }
            // If a handler throws, the next poll uses the idle interval.
            var newTimerInterval = _idleInterval;

            try
            {
                // The event handler runs on a thread-pool thread and sets IsRunStateActive before
                // the next interval is chosen.
                OnInstrumentStatusTimerTrigger?.Invoke(this, EventArgs.Empty);
                newTimerInterval = IsRunStateActive ? _activeInterval : _idleInterval;
                return;
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                if (!_disposed)
                {
                    // One-shot rescheduling after the handler finishes means slow handlers never
                    // overlap: 3 seconds active, 1 minute idle.
                    _instrumentTimer.Change(newTimerInterval, Timeout.InfiniteTimeSpan);
                }             
            }
        }

        // allow this object to be disposed
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            // Set before the timer is disposed, so a running tick that checks it afterwards
            // leaves the timer alone.
            _disposed = true;

            if (disposing)
            {
                _instrumentTimer?.Dispose();
            }

        }
       
        public bool IsTimerRunning { get; set; }

        private Timer _instrumentTimer;
        private readonly TimeSpan _idleInterval = TimeSpan.FromMinutes(1);
        private readonly TimeSpan _activeInterval = TimeSpan.FromSeconds(3);
        private bool _instrumentIsRunning;
        private bool _disposed;
    }
}
