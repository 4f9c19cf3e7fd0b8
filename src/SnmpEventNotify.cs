using GalneVex;

/// <summary>
/// Notifies about an SNMP event.
/// </summary>
public delegate void SnmpEventNotify(SnmpEventInfo info);
