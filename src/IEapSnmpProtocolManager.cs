/*
 * Disposable SNMP client contract: Get takes one OID or several, alongside GetNext, Set and Walk.
 * Each runs against a device address with a timeout and returns a variable collection.
 */
using System;
using NetToolWorks.Snmp;

namespace GalneVex
{
    /// <summary>
    /// Performs SNMP operations on a device.
    /// </summary>
    public interface IEapSnmpProtocolManager : IDisposable
    {
        SnmpVariableCollection Get(DeviceAddress device, string oid, int timeout);

        SnmpVariableCollection Get(DeviceAddress device, string[] oids, int timeout);

        SnmpVariableCollection GetNext(DeviceAddress device, string oid, int timeout);

        SnmpVariableCollection Set(DeviceAddress device, SnmpVariableCollection variables, int timeout);

        SnmpVariableCollection Walk(DeviceAddress device, string oid, int timeout);
    }
}
