/*
 * Receives device events as HTTP requests through one shared HttpListener. Register adds a prefix
 * and starts the listener, then the base Register queues the dispatch loop, whose GetEventInfo
 * waits for either an incoming request or the shutdown trigger. Each request's body becomes the
 * event content and its sender the source, and the device is answered with 202 Accepted.
 * Unregister sets the shutdown trigger so the waiting loop ends, then stops and closes the
 * listener.
 */
namespace GalneVex
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Threading;

    /// <summary>
    /// Receives device events as HTTP requests (Singleton)
    /// </summary>
    public class HttpEventTrapper : EventTrapper
    {
        private static readonly HttpEventTrapper singletonInstance = new HttpEventTrapper();

        private HttpListener listener;

        private HttpEventTrapper()
        {
            listener = new HttpListener();
        }

        ~HttpEventTrapper()
        {
            // With disposing false the base Dispose releases nothing, so the shutdown comes from
            // Unregister.
            Dispose(false);
            Unregister();
        }

        public static HttpEventTrapper Instance
        {
            get { return singletonInstance; }
        }

        /// <summary>
        /// Waits for an HTTP request and acknowledges it
        /// </summary>
        /// <returns>the event, or null on shutdown</returns>
        public override EventInfo GetEventInfo()
        {
            EventInfo eventInfo = new EventInfo();
            Log.Debug("HttpEventSink: GetEventInfo - blocking on waiting for HTTP request");

            IAsyncResult asyncResult = listener.BeginGetContext(ListenerCallback, listener);
            // The request's handle sits on top of the stack, so the array lists it before the
            // shutdown trigger; WaitAny reports the lowest signaled index, so a waiting request is
            // taken ahead of a shutdown.
            triggers.Push(asyncResult.AsyncWaitHandle);
            WaitHandle[] waitHandles = triggers.Cast<WaitHandle>().ToArray();
            int index = WaitHandle.WaitAny(waitHandles);
            // Popped right after the wait, so only the shutdown trigger stays on the stack between
            // calls.
            triggers.Pop();
            if (waitHandles[index] == shutdownTrigger)
            {
                Log.Debug("HttpEventSink: Shutdown request received");
                return null;
            }

            HttpListenerContext context = listener.EndGetContext(asyncResult);
            eventInfo.Source = context.Request.RemoteEndPoint.Address;
            StreamReader reader = new StreamReader(context.Request.InputStream);
            eventInfo.List.Add(ContentKey, reader.ReadToEnd());

            context.Response.StatusCode = (int)HttpStatusCode.Accepted;
            context.Response.StatusDescription = Enum.GetName(typeof(HttpStatusCode), HttpStatusCode.Accepted);
            // Closing the output stream sends the 202 response with no body.
            context.Response.OutputStream.Close();

            Log.DebugFormat("HttpEventSink: Acknowldeged event message from {0}", eventInfo.Source);
            Log.DebugFormat("HttpEventSink: Received request: {0}", eventInfo.List[ContentKey]);
            Log.Debug("HttpEventSink: GetEventInfo - exiting");
            return eventInfo;
        }

        /// <summary>
        /// Starts listening on the prefix and registers the callback
        /// </summary>
        /// <param name="host">the device address</param>
        /// <param name="notify">the callback</param>
        /// <param name="prefix">the HTTP listener prefix</param>
        public void Register(IPAddress host, EventNotify notify, string prefix)
        {
            Log.DebugFormat("HttpEventSink: Register {0} with {1}", host, prefix);
            // The listener starts before the callback is registered, because registering queues
            // the loop whose BeginGetContext needs a running listener.
            listener.Prefixes.Add(prefix);
            listener.Start();
            Register(host, notify);
            Log.Debug("HttpEventSink: Registeration complete");
        }

        /// <summary>
        /// The request is taken through the wait handle and EndGetContext instead.
        /// </summary>
        private void ListenerCallback(IAsyncResult result)
        {
            Log.Debug("HttpEventSink: Listener callback for asynchronous version");
        }

        private new void Unregister()
        {
            shutdownTrigger.Set();
            listener.Stop();
            listener.Prefixes.Clear();
            listener.Close();
            base.Unregister();
        }
    }
}
