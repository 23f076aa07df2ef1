/*
 * Runs a callback for posted objects on one dedicated background thread, in posting order.
 * PostEvent enqueues under a lock on the queue and pulses the waiting worker. Process dequeues one
 * item at a time and calls the callback outside the lock, so a slow handler does not block
 * posters. Dispose raises the shutdown flag and gives the worker up to one second to leave before
 * aborting it.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Agent.InstrumentConfigReporter.Acquisition
{
    public class EventQueue : IDisposable
    {
        #region Delegate/Event

        public delegate void ProcessCallback(object eventArg);

        #endregion

        #region Static fields

        /// <summary>
        /// Serves as the wait slice in Process, so the shutdown flag is rechecked at least once a
        /// second, and as the join limit in Dispose.
        /// </summary>
        private static readonly TimeSpan ShutdownTimeout = TimeSpan.FromSeconds(1);

        #endregion

        #region Fields

        private readonly Queue<object> _eventQueue;
        private readonly ProcessCallback _callback;
        private readonly Thread _processThread;
        /// <summary>
        /// Volatile so the worker loop sees the value set by Dispose on another thread.
        /// </summary>
        private volatile bool _shutdown;

        #endregion

        #region Constructor

        public EventQueue(ProcessCallback callback)
            : this("Async Event Queue", callback)
        {
        }

        public EventQueue(String name, ProcessCallback callback)
        {
            if (callback == null)
                throw new ArgumentNullException("callback");
            _callback = callback;
            _eventQueue = new Queue<object>();
            _processThread = new Thread(Process)
            {
                IsBackground = true,
                Name = name
            };
            // The worker starts immediately, so the queue and callback must be assigned before
            // this line.
            _processThread.Start();
        }

        #endregion

        #region Public methods

        public void PostEvent(object eventArg)
        {
            lock (_eventQueue)
            {
                // Posting after Dispose has set the flag throws ObjectDisposedException instead of
                // queuing.
                if (_shutdown)
                    throw new ObjectDisposedException("Cannot post event to disposed EventQueue.");
                _eventQueue.Enqueue(eventArg);
                Monitor.Pulse(_eventQueue);
            }
        }

        #endregion

        #region Private methods

        private void Process()
        {
            while (!_shutdown)
            {
                // An interrupt or abort ends the worker; any other exception, including one thrown
                // by the callback, is discarded and the loop moves on to the next item.
                try
                {
                    object argument = null;
                    lock (_eventQueue)
                    {
                        // Monitor.Wait returns true only when pulsed within the timeout. On a
                        // timeout nothing is dequeued and the loop re-tests _shutdown.
                        if (_eventQueue.Count > 0 || Monitor.Wait(_eventQueue, ShutdownTimeout))
                            argument = _eventQueue.Dequeue();
                    }
                    // A posted null is dequeued but never passed to the callback.
                    if (argument != null)
                        _callback(argument);
                }
                catch (ThreadInterruptedException)
                {
                    break;
                }
                catch (ThreadAbortException)
                {
                    break;
                }
                catch (Exception)
                { }
            }
        }

        #endregion

        #region IDisposable Implementation

        public void Dispose()
        {
            // Items still queued when the flag is set are not delivered, because the loop exits at
            // its next test.
            _shutdown = true;
            if (!_processThread.Join(ShutdownTimeout))
                _processThread.Abort();
        }

        #endregion
    }
}
