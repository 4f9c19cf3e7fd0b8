namespace GalneVex
{
    using System;
    using NetToolWorks.Snmp;
    using NetToolWorks.Snmp.Management;

    /// <summary>
    /// Base class for the network SNMP managers
    /// </summary>
    public abstract class SnmpNtwManagerBase : IEapSnmpProtocolManager
    {
        /// <summary>
        /// Factory to build SnmpManagers
        /// </summary>
        protected static ManagerFactory Factory = new ManagerFactory();

        /// <summary>
        /// The NtwManager implementation
        /// </summary>
        protected IManager Manager;

        /// <summary>
        /// Perform an SNMP GET operation
        /// </summary>
        /// <param name="device">The device address</param>
        /// <param name="oid">The object identifier to GET</param>
        /// <param name="timeout">Receive timeout in milliseconds</param>
        /// <returns>SNMP object collection from the device</returns>
        public virtual SnmpVariableCollection Get(DeviceAddress device, string oid, int timeout)
        {
            // Forwards the host address only; the device's other fields play no part in the
            // request.
            return this.Manager.Get(device.HostAddress, oid, timeout);
        }

        /// <summary>
        /// Perform an SNMP GET operation
        /// </summary>
        /// <param name="device">The device address</param>
        /// <param name="oids">OIDs embedded in GET request</param>
        /// <param name="timeout">Receive timeout in milliseconds</param>
        /// <returns>SNMP object collection from the device</returns>
        public virtual SnmpVariableCollection Get(DeviceAddress device, string[] oids, int timeout)
        {
            return this.Manager.Get(device.HostAddress, oids, timeout);
        }

        /// <summary>
        /// Perform an SNMP GET NEXT operation
        /// </summary>
        /// <param name="device">The device address</param>
        /// <param name="oid">The object identifier to GET NEXT</param>
        /// <param name="timeout">Receive timeout in milliseconds</param>
        /// <returns>SNMP object collection from the device</returns>
        public virtual SnmpVariableCollection GetNext(DeviceAddress device, string oid, int timeout)
        {
            return this.Manager.GetNext(device.HostAddress, oid, timeout);
        }

        /// <summary>
        /// Perform an SNMP SET operation
        /// </summary>
        /// <param name="device">The device address</param>
        /// <param name="variables">The SNMP scope of managed objects</param>
        /// <param name="timeout">Receive timeout in milliseconds</param>
        /// <returns>SNMP object collection from the device</returns>
        public virtual SnmpVariableCollection Set(DeviceAddress device, SnmpVariableCollection variables, int timeout)
        {
            return this.Manager.Set(device.HostAddress, variables, timeout);
        }

        /// <summary>
        /// Perform an SNMP WALK operation
        /// </summary>
        /// <param name="device">The device address</param>
        /// <param name="oid">The root object identifier to WALK</param>
        /// <param name="timeout">Receive timeout in milliseconds</param>
        /// <returns>SNMP object collection from the device</returns>
        /// <remarks>
        /// Note: Only use WALK to access static data and never design a loop test
        /// using SNMP WALK, as the data value can change between each SNMP transaction.
        /// </remarks>
        public virtual SnmpVariableCollection Walk(DeviceAddress device, string oid, int timeout)
        {
            SnmpVariableCollection result = new SnmpVariableCollection();
            try
            {
                // Each GET NEXT of the walk gets twice the caller's timeout, so a timeout of 500
                // ms becomes 1000 ms per step.
                timeout = 2 * timeout;

                // The walk begins with GET NEXT on the root, so a value stored at the root OID
                // itself is never part of the result.
                SnmpVariableCollection snmpResponse = Manager.GetNext(device.HostAddress, oid, timeout);

                EapLog.GalneVexLog.Verbose(Manager + @".Walk device address=" + device.HostAddress + @" rootoid=" + oid + @" timeout=" + timeout);

                // The walk takes only OIDs under the root (root and a dot) and ends at endOfMibView.
                while (snmpResponse[0].ObjectIdentifier.StartsWith(oid + ".") && !(snmpResponse[0] is SnmpEndOfMibViewVariable))
                {
                    result.Add(snmpResponse[0]);
                    // Each step asks for the successor of the last OID returned; a device that
                    // returns a lexically smaller or equal OID keeps the loop going.
                    snmpResponse = Manager.GetNext(device.HostAddress, snmpResponse[0].ObjectIdentifier, timeout);
                }

                return result;
            }
            catch (SnmpManagementException e) when (e.SnmpMessage?.PDU?.ErrorStatus == SnmpErrorStatus.NoSuchName)
            {
                // In v1 a GET NEXT past the last object answers noSuchName: the end of the MIB.
                return result;
            }
            catch (Exception e)
            {
                // The timeout logged here is the doubled value, not the one the caller passed in.
                EapLog.GalneVexLog.Warn($"{Manager}.Walk exception with message={e.Message} "
                                             + $"thrown for the device address={device.HostAddress} rootoid={oid} timeout={timeout}");
                // Rethrows after logging, so the caller sees the original exception and no partial
                // result.
                throw;
            }
        }

        /// <summary>
        /// Cleanup
        /// </summary>
        public void Dispose()
        {
            Manager.Dispose();
        }
    }
}
