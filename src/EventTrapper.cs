namespace GalneVex
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Net;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;
    using log4net;

    /// <summary>
    /// Base class for the listeners that receive device event messages
    /// </summary>
    public abstract class EventTrapper : IDisposable
    {
        /// <summary>
        /// Key of the event content in the event information list
        /// </summary>
        public const string ContentKey = "DeviceEvent";

        /// <summary>
        /// The logger
        /// </summary>
        protected static readonly ILog Log = EapLog.GalneVexLog;

        /// <summary>
        /// Listening address and port; subclasses set and use them, but the dispatch loop here does
        /// not read them.
        /// </summary>
        protected IPAddress host;
        protected int port;
        protected AutoResetEvent shutdownTrigger;
        /// <summary>
        /// Wait handles for WaitAny. The shutdown trigger is pushed first, so it sits at the bottom
        /// and a subclass's handles are enumerated before it.
        /// </summary>
        protected Stack triggers;
        protected bool disposed;

        private bool workerThreadStarted;
        /// <summary>
        /// Maps each device address to one callback, so registering the same address again replaces
        /// the earlier callback.
        /// </summary>
        private Dictionary<IPAddress, EventNotify> registrations;

        /// <summary>
        /// Initializes a new instance of the <see cref="EventTrapper"/> class.
        /// </summary>
        public EventTrapper()
        {
            registrations = new Dictionary<IPAddress, EventNotify>();
            shutdownTrigger = new AutoResetEvent(false);
            triggers = new Stack();
            // Every trapper waits on the shutdown trigger, so setting it can end a blocked
            // receive.
            triggers.Push(shutdownTrigger);
        }

        public IPAddress Host
        {
            get { return host; }
            set { host = value; }
        }

        public int Port
        {
            get { return port; }
            set { port = value; }
        }

        public AutoResetEvent ShutdownTrigger
        {
            get { return shutdownTrigger; }
            set { shutdownTrigger = value; }
        }

        /// <summary>
        /// Waits for the next event message
        /// </summary>
        /// <returns>the event, or null on shutdown or failure</returns>
        public abstract EventInfo GetEventInfo();

        /// <summary>
        /// Receives one event, dispatches it and schedules the next receive
        /// </summary>
        /// <param name="state">unused</param>
        public void WorkLoop(object state)
        {
            Log.Debug("EventSink: WorkLoop running");
            try
            {
                // Blocks until a message arrives; null ends the loop and no further work item is
                // queued.
                EventInfo eventInfo = GetEventInfo();
                if (eventInfo == null)
                {
                    Log.Debug("EventSink: Failed to retrieve event, or shutdown was called, exiting");
                    return;
                }

                // Read under the lock used by Register and Unregister.
                EventNotify notify;
                lock (registrations)
                {
                    registrations.TryGetValue(eventInfo.Source, out notify);
                }

                // An event with no content, such as a bad request, is not passed on.
                if (notify != null && eventInfo.List[ContentKey] != null)
                {
                    // The callback runs on this pool thread, and the next receive is queued only
                    // after it returns; a failing callback does not end the loop.
                    try
                    {
                        notify.Invoke(eventInfo);
                    }
                    catch (Exception e)
                    {
                        Log.Error("EventSink: callback failed", e);
                    }
                }
                else
                {
                    Log.DebugFormat("EventSink: Host {0} not registered to receive event: {1}", eventInfo.Source, eventInfo.List[ContentKey]);
                }

                Log.Debug("EventSink: WorkLoop schedule another workloop before exiting");
                // One receive per work item, each queuing the next, so only one receive is pending
                // at a time. The state argument is not used.
                ThreadPool.QueueUserWorkItem(WorkLoop, registrations);
            }
            catch (Exception e)
            {
                // A failed receive stops the loop, because the next receive is queued only on
                // success; that is how a stopped listener ends it, so it is logged at debug level.
                Log.DebugFormat("EventSink: {0}:{1}", this, e.Message);
            }
        }

        /// <summary>
        /// Finds a certificate in the current user's store by subject name
        /// </summary>
        /// <param name="subject">the subject name</param>
        /// <returns>the first matching certificate, or null</returns>
        public X509Certificate2 GetCertificateBySubject(string subject)
        {
            // The default store is the current user's personal store; it is opened read-only.
            X509Store store = new X509Store();
            store.Open(OpenFlags.ReadOnly);
            // The search is not limited to valid certificates (false), so expired or untrusted
            // certificates can be returned.
            X509Certificate2Collection certificates = store.Certificates.Find(X509FindType.FindBySubjectName, subject, false);
            store.Close();

            X509Certificate2 certificate = null;
            if (certificates.Count > 0)
            {
                certificate = certificates[0];
            }

            return certificate;
        }

        /// <summary>
        /// Registers a callback for events from a device
        /// </summary>
        /// <param name="device">the device address</param>
        /// <param name="callback">the callback</param>
        public void Register(IPAddress device, EventNotify callback)
        {
            Log.DebugFormat("EventSink: Registering callback for {0}", device);
            lock (registrations)
            {
                if (registrations.ContainsKey(device))
                {
                    registrations[device] = callback;
                }
                else
                {
                    registrations.Add(device, callback);
                }
            }

            // Only the first registration starts the loop. The flag is never cleared, so once the
            // loop has exited, new registrations do not start it again.
            lock (registrations)
            {
                if (!workerThreadStarted)
                {
                    Log.Debug("EventSink: starting worker thread");
                    ThreadPool.QueueUserWorkItem(WorkLoop, registrations);
                    workerThreadStarted = true;
                }
            }

            Log.Debug("EventSink: Callback registeration completed.");
        }

        /// <summary>
        /// Removes the callback of a device
        /// </summary>
        /// <param name="device">the device address</param>
        public void Unregister(IPAddress device)
        {
            lock (registrations)
            {
                if (registrations.ContainsKey(device))
                {
                    registrations.Remove(device);
                }
            }

            Log.Debug("EventSink: Device unregister completed.");
        }

        /// <summary>
        /// Removes all callbacks
        /// </summary>
        public void Unregister()
        {
            lock (registrations)
            {
                // The dictionary is created in the constructor and never set to null, so this
                // check always passes.
                if (registrations != null)
                {
                    registrations.Clear();
                }
            }

            Log.Debug("EventSink: All devices unregister completed.");
        }

        /// <summary>
        /// Cleanup
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Cleanup
        /// </summary>
        /// <param name="disposing">true when called from Dispose</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing && shutdownTrigger != null)
            {
                shutdownTrigger.Close();
                // Marked disposed only when the trigger was closed, so a call from the finalizer
                // leaves the flag unset.
                disposed = true;
            }
        }
    }
}
