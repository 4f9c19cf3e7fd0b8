/*
 * Receives SNMP traps, informs, notifications and listener errors on one shared TrapListener. It
 * passes each message, as an SnmpEventInfo, to the callback registered for the sending device's IP
 * address. The single instance binds the listener to a wildcard address on Port when the first
 * device registers, and clears the bindings when the last one is removed. Devices registered with
 * SNMPv3 credentials also get a handler that supplies those credentials when the listener asks for
 * a notification's user. Every handled message, even a failed or dropped one, sets the shared
 * trigger.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using log4net;
using NetToolWorks.Snmp.Management;
using System.Net;
using NetToolWorks.Snmp;
using System.Net.Sockets;

namespace GalneVex
{
    public class SnmpTrapper
    {
        protected static readonly ILog Log = EapLog.GalneVexLog;
        private TrapListener listener;
        /// <summary>
        /// Keyed by the device's IPAddress, which must equal the parsed sender address for a
        /// message to be delivered.
        /// </summary>
        private Dictionary<IPAddress, SnmpEventNotify> registrations;
        /// <summary>
        /// Kept per device so Unregister can detach the exact handler it added to the listener.
        /// </summary>
        private Dictionary<IPAddress, EventHandler<NotificationUserEventArgs>> notificationUsers;
        /// <summary>
        /// Static and shared; an AutoResetEvent releases one waiting thread per Set, and the
        /// Trigger setter replaces it for every user.
        /// </summary>
        private static AutoResetEvent trigger;

        private static readonly SnmpTrapper singletonInstance = new SnmpTrapper();

        public static SnmpTrapper Instance { get { return singletonInstance; } }

        /// <summary>
        /// Read only when a binding is added, so a change takes effect once all registrations are
        /// gone and a new one binds again.
        /// </summary>
        private int localPort = 164;

        /// <summary>
        /// Every listener event, errors included, goes through RouteIncomingMessage.
        /// </summary>
        private SnmpTrapper()
        {
            this.registrations = new Dictionary<IPAddress, SnmpEventNotify>();
            this.notificationUsers = new Dictionary<IPAddress, EventHandler<NotificationUserEventArgs>>();
            trigger = new AutoResetEvent(false);

            this.listener = new TrapListener();
            this.listener.Inform += this.Inform;
            this.listener.Notify += this.Notify;
            this.listener.NetworkError += this.NetworkError;
            this.listener.Trap += this.Trap;
            this.listener.BadMessage += this.BadMessage;
        }

        public int Port { get { return this.localPort; } set { this.localPort = value; } }
        public AutoResetEvent Trigger { get { return SnmpTrapper.trigger; } set { SnmpTrapper.trigger = value; } }

        public void NetworkError(object sender, TrapListenerNetworkErrorArgs e)
        {
            this.RouteIncomingMessage(e);
        }

        public void Inform(object sender, InformEventArgs e)
        {
            this.RouteIncomingMessage(e);
        }

        public void Notify(object sender, NotificationEventArgs e)
        {
            this.RouteIncomingMessage(e);
        }

        public void Trap(object sender, TrapEventArgs e)
        {
            this.RouteIncomingMessage(e);
        }

        public void BadMessage(object sender, BadMessageEventArgs e)
        {
            this.RouteIncomingMessage(e);
        }

        /// <summary>
        /// Types are compared exactly, so a subclass of a known event-args type falls into the
        /// unsupported branch. Informs, notifications and traps copy each varbind under its object
        /// identifier, and a repeated identifier keeps the last value. Network errors are only
        /// logged and have no source, so no callback runs. Bad messages have a source and reach the
        /// callback with an empty list. Any exception is logged, and the trigger is set afterwards
        /// either way.
        /// </summary>
        public void RouteIncomingMessage(object ea)
        {
            try
            {
                Log.DebugFormat("RouteIncomingMessage called ({0})", ea);

                SnmpEventInfo info = new SnmpEventInfo();
                if(ea.GetType() == typeof(InformEventArgs))
                {
                    InformEventArgs iea = ea as InformEventArgs;
                    // Parse throws for a malformed address; the catch below logs it and the
                    // message is not routed.
                    info.Source = System.Net.IPAddress.Parse(iea.RemoteAddress);
                    foreach (SnmpVariable varbind in iea.Inform.Variables)
                    {
                        info.List[varbind.ObjectIdentifier] = varbind.ToString();
                    }
                    Log.DebugFormat("received INFORM trap from {0}:{1}", iea.RemoteAddress, iea.RemotePort);
                }
                else if(ea.GetType() == typeof(NotificationEventArgs))
                {
                    NotificationEventArgs nea = ea as NotificationEventArgs;
                    info.Source = System.Net.IPAddress.Parse(nea.RemoteAddress);
                    foreach (SnmpVariable varbind in nea.Notification.Variables)
                    {
                        info.List[varbind.ObjectIdentifier] = varbind.ToString();
                    }
                    Log.DebugFormat("received NOTIFY message from {0}:{1}", nea.RemoteAddress, nea.RemotePort);
                }
                else if (ea.GetType() == typeof(TrapEventArgs))
                {
                    TrapEventArgs tea = ea as TrapEventArgs;
                    info.Source = System.Net.IPAddress.Parse(tea.RemoteAddress);
                    foreach (SnmpVariable varbind in tea.Trap.Variables)
                    {
                        info.List[varbind.ObjectIdentifier] = varbind.ToString();
                    }
                    Log.DebugFormat("received TRAP message from {0}:{1}", tea.RemoteAddress, tea.RemotePort);
                }
                else if (ea.GetType() == typeof(TrapListenerNetworkErrorArgs))
                {
                    TrapListenerNetworkErrorArgs nea = ea as TrapListenerNetworkErrorArgs;
                    Log.Error(nea.Exception);
                    Log.Error(nea.Exception.StackTrace);
                }
                else if (ea.GetType() == typeof(BadMessageEventArgs))
                {
                    BadMessageEventArgs nea = ea as BadMessageEventArgs;
                    info.Source = System.Net.IPAddress.Parse(nea.RemoteAddress);
                    Log.Error(nea.Exception);
                    Log.Error(nea.Exception.StackTrace);
                }
                else
                {
                    Log.ErrorFormat("Unsupported trap, or error while processing received trap: {0}", ea);
                }

                if (info != null && info.Source != null)
                {
                    System.Net.IPAddress source = info.Source;
                    if(source.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        // IPv6 addresses with different scope ids are not equal, so clearing it
                        // lets a link-local sender match a key registered without a scope. The
                        // callback sees the cleared value too, since it is the same object.
                        source.ScopeId = 0;
                    }
                    // Route message back to caller
                    if (this.registrations.ContainsKey(source))
                        this.registrations[source].Invoke(info);
                    else
                        Log.DebugFormat("Drop trap from {0}", info.Source);
                }
            }
            catch (Exception e)
            {
                Log.Error(e.Message, e);
            }
            trigger.Set();
        }

        /// <summary>
        /// Attaches the credentials handler before delegating to the two-argument Register. Storing
        /// it under the device in notificationUsers lets Unregister detach it later.
        /// </summary>
        public void Register(
            System.Net.IPAddress device,
            NetLibDeviceCredentials credentials,
            SnmpEventNotify callback)
        {
            // Each device's handler answers only for notifications from that device, and is
            // removed when the device is unregistered.
            EventHandler<NotificationUserEventArgs> handler = (sender, ea) => {
                if (!device.Equals(System.Net.IPAddress.Parse(ea.RemoteAddress)))
                {
                    return;
                }
                ea.User = new SnmpUser(
                    credentials.SnmpV3Username,
                    credentials.SnmpV3AuthenticationPassword,
                    credentials.SnmpV3PrivacyPassword,
                    credentials.SnmpV3AuthenticationProtocol.ToNtw(),
                    credentials.SnmpV3PrivacyProtocol.ToNtw());
                // The context name comes from the same credentials as the user.
                ea.Context.Name = credentials.SnmpV3ContextName;
            };
            this.notificationUsers[device] = handler;
            this.listener.NotificationUser += handler;

            this.Register(device, callback);
        }

        public void Register(
            System.Net.IPAddress device,
            SnmpEventNotify callback)
        {
            // Only the first registration binds. The wildcard family follows that first device,
            // IPv6Any for an IPv6 device and Any otherwise, and later devices share that binding.
            if(this.listener.PortBindings.Count == 0)
            {
                System.Net.IPAddress anyAddress = device.AddressFamily == AddressFamily.InterNetworkV6 ? System.Net.IPAddress.IPv6Any : System.Net.IPAddress.Any;
                this.listener.PortBindings.Add(new System.Net.IPEndPoint(anyAddress, this.Port));
            }
            // Dictionary.Add throws ArgumentException when the device is already registered.
            this.registrations.Add(device, callback);
        }

        /// <summary>
        /// Removing an unknown device does nothing. Once no callbacks remain, the port bindings are
        /// cleared, so the next Register binds again.
        /// </summary>
        public void Unregister(System.Net.IPAddress device)
        {
            this.registrations.Remove(device);
            if (this.notificationUsers.TryGetValue(device, out EventHandler<NotificationUserEventArgs> handler))
            {
                this.listener.NotificationUser -= handler;
                this.notificationUsers.Remove(device);
            }
            if(this.registrations.Count == 0)
            {
                this.listener.PortBindings.Clear();
            }
        }

        /// <summary>
        /// Drops every callback and detaches every credentials handler before clearing the
        /// bindings.
        /// </summary>
        public void Unregister()
        {
            this.registrations.Clear();
            foreach (EventHandler<NotificationUserEventArgs> handler in this.notificationUsers.Values)
            {
                this.listener.NotificationUser -= handler;
            }
            this.notificationUsers.Clear();
            this.listener.PortBindings.Clear();
        }
    }
}
