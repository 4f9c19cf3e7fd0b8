namespace GalneVex
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;
    using System.Threading;
    using System.Xml.Linq;
    using log4net;

    /// <summary>
    /// Receives device events as SOAP messages through a WCF service (Singleton)
    /// </summary>
    public class WsEventTrapper : EventTrapper
    {
        private static readonly WsEventTrapper singletonInstance = new WsEventTrapper();

        private ServiceHost service;
        private Queue<EventInfo> messageQueue;
        private AutoResetEvent enqueueTrigger;

        private WsEventTrapper()
        {
            messageQueue = new Queue<EventInfo>();
            enqueueTrigger = new AutoResetEvent(false);
            // Pushed after the shutdown trigger, so WaitAny wakes for a queued message or for
            // shutdown.
            triggers.Push(enqueueTrigger);
        }

        /// <summary>
        /// The WCF contract that receives device events
        /// </summary>
        [ServiceContract(Namespace = "http://www.vendor.example/schemas/imaging/con/service/devicealerts/2009/06/16")]
        public interface IEventSink
        {
            /// <summary>
            /// Action "*" sends every incoming SOAP action to this one operation.
            /// </summary>
            [OperationContract(Action = "*")]
            ResponseMessage DeviceEvent(Message message);
        }

        public static WsEventTrapper Instance
        {
            get { return singletonInstance; }
        }

        public Queue<EventInfo> EventMessageQueue
        {
            get { return messageQueue; }
        }

        public AutoResetEvent EnqueueTrigger
        {
            get { return enqueueTrigger; }
        }

        /// <summary>
        /// Waits for a queued event
        /// </summary>
        /// <returns>the event, or null on shutdown or empty queue</returns>
        public override EventInfo GetEventInfo()
        {
            EventInfo eventInfo = null;
            WaitHandle[] waitHandles = triggers.Cast<WaitHandle>().ToArray();
            Log.Debug("WsEventSink: GetEventInfo - Blocking waiting for an EventInfo to be added to the message queue");
            // With both handles signaled, WaitAny returns the lower index, which is the enqueue
            // trigger pushed last, so a pending message is handled before shutdown.
            int index = WaitHandle.WaitAny(waitHandles);
            if (waitHandles[index] == shutdownTrigger)
            {
                Log.Debug("WsEventSink: GetEventInfo - Shutdown request received");
                return null;
            }

            // Locked on the same queue as the WCF producer, so an enqueue cannot happen between
            // the count check and the dequeue.
            lock (EventMessageQueue)
            {
                if (EventMessageQueue.Count > 0)
                {
                    Log.DebugFormat("WsEventSink: GetEventInfo - Dequeue EventInfo, queue size before dequeue: {0}", EventMessageQueue.Count);
                    // One item is taken per wake-up, and the trigger is set again while others
                    // wait, so each is taken on the next wake-up.
                    eventInfo = EventMessageQueue.Dequeue();
                    if (EventMessageQueue.Count > 0)
                    {
                        EnqueueTrigger.Set();
                    }
                }
                else
                {
                    // A wake-up with an empty queue returns null, which ends the dispatch loop.
                    EnqueueTrigger.Reset();
                }
            }

            Log.Debug("WsEventSink: GetEventInfo - exiting");
            return eventInfo;
        }

        /// <summary>
        /// Registers the callback and opens the service
        /// </summary>
        /// <param name="host">the device address</param>
        /// <param name="notify">the callback</param>
        /// <param name="serviceUri">the service address</param>
        public void Register(IPAddress host, EventNotify notify, string serviceUri)
        {
            Log.DebugFormat("WsEventSink: Register host{0} with uri {1}", host, serviceUri);
            // The callback is registered and the loop started before the service opens, so the
            // loop is already waiting on the trigger. Unregister() ended the loop and closed the
            // service, so a new loop serves this registration.
            bool restart = service != null && service.State == CommunicationState.Closed;
            Register(host, notify);
            if (restart)
            {
                ThreadPool.QueueUserWorkItem(WorkLoop);
            }

            // WCF creates the EventSink instances itself, and they reach the queue through the
            // static Instance.
            service = new ServiceHost(typeof(EventSink));
            CustomBinding binding = new CustomBinding(new WSHttpBinding(SecurityMode.None));
            // Switches the message format to SOAP 1.2 with the 2004 addressing version.
            binding.Elements.Find<TextMessageEncodingBindingElement>().MessageVersion = MessageVersion.CreateVersion(EnvelopeVersion.Soap12, AddressingVersion.WSAddressingAugust2004);
            service.AddServiceEndpoint(typeof(IEventSink), binding, serviceUri).Behaviors.Add(new DeviceEventSelector());
            service.Open();
            Log.Debug("WsEventSink: service established");
        }

        /// <summary>
        /// Removes all callbacks, stops the worker and closes the service
        /// </summary>
        public new void Unregister()
        {
            Log.Debug("WsEventSink: Unregistering...");
            base.Unregister();
            Log.Debug("WsEventSink: Unregistering...");
            // Callbacks are removed first, so an event still being handled when shutdown fires
            // finds no registration.
            ShutdownTrigger.Set();
            Log.Debug("WsEventSink: Closing WCF service...");
            if (service != null)
            {
                service.Close();
            }
        }

        /// <summary>
        /// The WCF service that queues received device events
        /// </summary>
        [XmlSerializerFormat]
        [ServiceBehavior(AddressFilterMode = AddressFilterMode.Any)]
        public class EventSink : IEventSink
        {
            protected static readonly ILog Log = EapLog.GalneVexLog;

            public ResponseMessage DeviceEvent(Message message)
            {
                Log.Debug("WsEventSink: DeviceEvent called");
                EventInfo eventInfo = new EventInfo();
                // Throws if the property is missing; a host name instead of an IP address makes
                // Parse throw.
                RemoteEndpointMessageProperty remoteEndpoint = (RemoteEndpointMessageProperty)message.Properties[RemoteEndpointMessageProperty.Name];
                eventInfo.Source = IPAddress.Parse(remoteEndpoint.Address);
                // Stored as an XElement, while the other trappers store strings under the same
                // key.
                eventInfo.List.Add(ContentKey, message.GetBody<XElement>());
                Log.DebugFormat("WsEventSink: Received message from {0}: {1}", eventInfo.Source, eventInfo.List[ContentKey]);

                lock (WsEventTrapper.Instance.EventMessageQueue)
                {
                    Log.Debug("WsEventSink: Enqueuing EventInfo to the message queue");
                    WsEventTrapper.Instance.EventMessageQueue.Enqueue(eventInfo);
                    Log.DebugFormat("WsEventSink: Notify message queue consumer of enqueue event, message queue size: {0}", WsEventTrapper.Instance.EventMessageQueue.Count);
                    // Set while the lock is held, so the consumer's empty-queue check cannot
                    // interleave with this enqueue.
                    WsEventTrapper.Instance.EnqueueTrigger.Set();
                }

                return new ResponseMessage("WsEventSink: Message processed");
            }
        }

        /// <summary>
        /// Sends every message to DeviceEvent: Mono's dispatcher does not route messages to an
        /// Action "*" operation by itself.
        /// </summary>
        private class DeviceEventSelector : IEndpointBehavior, IDispatchOperationSelector
        {
            public string SelectOperation(ref Message message)
            {
                return "DeviceEvent";
            }

            public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
            {
                endpointDispatcher.DispatchRuntime.OperationSelector = this;
            }

            public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
            {
            }

            public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
            {
            }

            public void Validate(ServiceEndpoint endpoint)
            {
            }
        }

        /// <summary>
        /// The response returned to the device
        /// </summary>
        [MessageContract]
        public class ResponseMessage
        {
            private string response;

            public ResponseMessage(string message)
            {
                response = message;
            }

            [MessageBodyMember(Name = "Response")]
            public string Response
            {
                get { return response; }
                set { response = value; }
            }
        }
    }
}
