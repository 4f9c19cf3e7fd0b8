namespace GalneVex
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    using NetToolWorks.Snmp;
    using NetToolWorks.Snmp.Management;
    using NetToolWorks.Snmp.Mib;

    using GalneVex.SnmpUdp;

    /// <summary>
    /// Provides the necessary functionality to communicate with devices via SNMP
    /// </summary>
    public class SnmpManager : Manager
    {
        /// <summary>
        /// The SNMP agent port.
        /// </summary>
        internal const int SnmpAgentPort = 161;

        /// <summary>
        /// The cache that holds remote device data.
        /// </summary>
        private Cache2<string, string, SnmpVariableCollection> deviceCache;

        /// <summary>
        /// The cache that holds client data from Set operation.
        /// </summary>
        private Cache2<string, string, SnmpSetting> clientCache;

        /// <summary>
        /// Initializes a new instance of the <see cref="SnmpManager"/> class.
        /// </summary>
        public SnmpManager()
        {
            this.deviceCache = new Cache2<string, string, SnmpVariableCollection>();
            this.clientCache = new Cache2<string, string, SnmpSetting>();
        }

        /// <summary>
        /// Get the device cache key for the current device setting.
        /// </summary>
        /// <param name="device">The device the setting is applied to</param>
        /// <param name="setting">The SNMP setting</param>
        /// <returns>Cache key</returns>
        private string GetDeviceCacheKey(DeviceAddress device, SnmpSetting setting)
        {
            // The key joins OID, get operation and a hash of the read credentials, so the same OID
            // read with different credentials, version or operation (Get, GetNext, Walk) is cached
            // separately. Writes always pass Read here, so a device read is keyed by the community
            // that reads would use.
            return setting.Oid + setting.GetOperation + this.GetManagerCacheKey(device, setting.Version, setting.DeviceCredentials, SnmpManagerOperationType.Read);
        }

        /// <summary>
        /// Gets the cache key for the client.
        /// </summary>
        /// <param name="setting">The SNMP setting.</param>
        /// <returns>Client cache key</returns>
        private string GetClientCacheKey(SnmpSetting setting)
        {
            // Unlike the device cache key, this one carries no credentials: a pending write for an
            // OID is found by every later read of that OID and get operation on the host, whatever
            // credentials the read uses.
            return setting.GetOperation + setting.Oid;
        }

        /// <summary>
        /// Get the community name to use for V1 and V2 SNMP communication
        /// </summary>
        /// <param name="version">The SNMP version</param>
        /// <param name="credentials">The device credentials</param>
        /// <param name="operation">The SNMP manager operation type (Read or Write)</param>
        /// <returns>The SNMP community name</returns>
        private string GetCommunityName(SnmpVersionType version, NetLibDeviceCredentials credentials, SnmpManagerOperationType operation)
        {
            // Stays empty only when the version check fails, and in that case the logging helper
            // is expected to throw before the return is reached.
            string snmpCommunityName = string.Empty;
            if (version == SnmpVersionType.SnmpVersion1 || version == SnmpVersionType.SnmpVersion2C)
            {
                // Writes ignore the credential status and always use the read-write community.
                if (operation == SnmpManagerOperationType.Write)
                {
                   // Write operations should always use the ReadWrite community string
                   snmpCommunityName = credentials.SnmpReadWriteCommunityName;
                }
                else if (credentials.SnmpV1V2ReadWriteReadStatus == NetLibDeviceCredentials.NetLibCredentialStatus.Reading ||
                    credentials.SnmpV1V2ReadWriteReadStatus == NetLibDeviceCredentials.NetLibCredentialStatus.Validating)
                {
                    // Read capable community string needs to be discovered/validated using ReadWrite community string
                    snmpCommunityName = credentials.SnmpReadWriteCommunityName;
                }
                else
                {
                    // Otherwise, the device type does use the read community string for reads
                    snmpCommunityName = credentials.SnmpReadCommunityName;
                }
            }
            else
            {
                this.ThrowExceptionMessageWithLogging(new EapNetworkException("Community name not supported for SNMP version " + version));
            }

            return snmpCommunityName;
        }

        /// <summary>
        /// Create a FIPS compliant hash of the given string
        /// </summary>
        /// <param name="input">The string that is to be hashed</param>
        /// <returns>A FIPS compliant hash of the given string</returns>
        private static string FIPSCompliantHash(string input)
        {
            using (var hashStrategy = new System.Security.Cryptography.SHA1CryptoServiceProvider())
            {
                return Convert.ToBase64String(hashStrategy.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input)));
            }
        }

        /// <summary>
        /// Get the device cache key for the current manager.
        /// </summary>
        /// <param name="device">The device the setting is applied to</param>
        /// <param name="version">The SNMP version</param>
        /// <param name="credentials">The device credentials</param>
        /// <param name="operation">The SNMP manager operation type (Read or Write)</param>
        /// <returns>Cache key</returns>
        private string GetManagerCacheKey(DeviceAddress device, SnmpVersionType version, NetLibDeviceCredentials credentials, SnmpManagerOperationType operation)
        {
            string snmpCredential = string.Empty;

            if (version == SnmpVersionType.SnmpVersion3)
            {
                // The v3 key folds in user, both protocols and both passwords, so changing any one
                // of them makes earlier cached replies unreachable rather than reused.
                snmpCredential = string.Format("{0}.{1}.{2}.{3}.{4}", credentials.SnmpV3Username, credentials.SnmpV3AuthenticationProtocol, credentials.SnmpV3AuthenticationPassword, credentials.SnmpV3PrivacyProtocol, credentials.SnmpV3PrivacyPassword);
            }
            else
            {
                // For v1 and v2c only the community is hashed, so the key changes when the
                // credential status switches reads between the read-write and the read community.
                snmpCredential = string.Format("{0}", this.GetCommunityName(version, credentials, operation));
            }

            // Hashing keeps passwords and community strings out of the key string, which is also
            // used as a dictionary key. The result is a 28-character Base64 string of the 20-byte
            // SHA-1 digest.
            return SnmpManager.FIPSCompliantHash(snmpCredential);
        }

        /// <summary>
        /// Method for making device credentials information for the use of this library. 
        /// </summary>
        /// <param name="credentials">Device credentials to be translated into an SNMP Context.</param>
        /// <returns>
        /// DeviceCredentials for use of the items required by this library for making the requests to the remote device.
        /// </returns>
        public SnmpContextInformation GetSnmpV3Context(NetLibDeviceCredentials credentials)
        {
            ////Set the engine id to null to force it to be the auto discover engine id.
            SnmpContextInformation snmpContext = new SnmpContextInformation();
            // The engine ID is left null so that the SNMP library discovers it from the device on
            // the first v3 exchange.
            snmpContext.EngineID = null;
            snmpContext.Name = credentials.SnmpV3ContextName;
            return snmpContext;
        }
        /// <summary>
        /// Gets the manager for SNMP requests.
        /// </summary>
        /// <param name="device">The device to make the request on.</param>
        /// <param name="operation">The SNMP manager operation type (Read or Write)</param>
        /// <param name="setting">The setting.</param>
        /// <returns>
        /// The SNMP manager
        /// </returns>
        public IEapSnmpProtocolManager GetManager(DeviceAddress device, SnmpManagerOperationType operation, SnmpSetting setting)
        {
            IEapSnmpProtocolManager eapSnmpProtocolManager = null;

            Manager.Log.DebugFormat("  Snmp.GetManager: Attempting to get an {0} manager for {1}", setting.Version.ToString(), device.HostAddress);

            // Specify the source port to any to let the system figure out the port number to be used as the UDP port number for
            // communications. This method is more ephemeral than before and should work better than trying to use other ports
            // which allows the system to continue functioning in a multi-client environment.
            IPEndPoint sourceEndPoint = (device.AddressFamily == AddressFamily.InterNetworkV6) ? new IPEndPoint(IPAddress.IPv6Any, 0) : new IPEndPoint(IPAddress.Any, 0);
            
            EapSnmpManagerFactory managerFactory = EapSnmpManagerFactory.Instance;

            // Any version outside these three cases leaves the manager null, and callers that put
            // it in a using block then call through a null reference.
            switch (setting.Version)
            {
                case SnmpVersionType.SnmpVersion1:
                    // GetCommunityName is given the caller's operation, so the same device yields
                    // a read-write or read community depending on Read or Write.
                    eapSnmpProtocolManager = managerFactory.GetVersion1Manager(device, GetCommunityName(setting.Version, setting.DeviceCredentials, operation), sourceEndPoint);
                    break;
                
                case SnmpVersionType.SnmpVersion2C:
                    eapSnmpProtocolManager = managerFactory.GetVersion2CManager(device, GetCommunityName(setting.Version, setting.DeviceCredentials, operation), sourceEndPoint);
                    break;

                case SnmpVersionType.SnmpVersion3:
                    SnmpContextInformation snmpContext = GetSnmpV3Context(setting.DeviceCredentials);

                    eapSnmpProtocolManager = managerFactory.GetVersion3Manager(device, 
                        setting.DeviceCredentials.SnmpV3Username, 
                        setting.DeviceCredentials.SnmpV3AuthenticationPassword,
                        setting.DeviceCredentials.SnmpV3AuthenticationProtocol.ToNtw(), 
                        setting.DeviceCredentials.SnmpV3PrivacyPassword, 
                        setting.DeviceCredentials.SnmpV3PrivacyProtocol.ToNtw(),
                        snmpContext, 
                        sourceEndPoint);
                    break;
            }

            LogCredentials(setting, operation);
            Manager.Log.DebugFormat("  Snmp.GetManager: Returning {0} manager for {1}", setting.Version.ToString(), device.HostAddress);

            return eapSnmpProtocolManager;
        }

        /// <summary>
        /// Static, so it is shared by every SnmpManager instance; nothing shown reads or writes it.
        /// </summary>
        private static Dictionary<string, string> DebugCredentialsStore = new Dictionary<string, string>();
        /// <summary>
        /// Placeholder for logging SNMP credential changes; performs no logging.
        /// </summary>
        /// <param name="setting">The SNMP Setting.</param>
        /// <param name="operation">The SNMP operation Type. (read or write)</param>
        public void LogCredentials(SnmpSetting setting, SnmpManagerOperationType operation)
        {
            
        }

        /// <summary>
        /// Convert SnmpVariable to SnmpSetting.
        /// </summary>
        /// <param name="variable">SNMP Variable from EAP Network Library</param>
        /// <param name="oidtype">SNMP Oid Type (Integer, UnsignedInteger, IntegerString, etc)</param>
        /// <returns>
        /// SNMP variable converted to a CSNMP Setting (SNMP library used by EAP Network Library)
        /// </returns>
        private SnmpSetting GetSnmpSettingByVariable(SnmpVariable variable, SnmpOidType oidtype)
        {
            SnmpOidType snmpOidType = SnmpOidType.Null;

            // Every variable type not listed maps to Null and is rejected below, so adding a
            // library type here also requires a matching SnmpOidType.
            switch (variable.Type)
            {
                case SnmpVariableType.Integer:              snmpOidType = SnmpOidType.Integer; break;
                case SnmpVariableType.Gauge32:              snmpOidType = SnmpOidType.Gauge32; break;
                case SnmpVariableType.UnsignedInteger:      snmpOidType = SnmpOidType.UnsignedInteger; break;
                case SnmpVariableType.OctetString:          snmpOidType = SnmpOidType.OctetString; break;
                case SnmpVariableType.ObjectIdentifier:     snmpOidType = SnmpOidType.ObjectIdentifier; break;
                case SnmpVariableType.IpAddress:            snmpOidType = SnmpOidType.IPAddress; break;
                case SnmpVariableType.Counter32:            snmpOidType = SnmpOidType.Counter32; break;
                case SnmpVariableType.Counter64:            snmpOidType = SnmpOidType.Counter64; break;
                case SnmpVariableType.TimeTicks:            snmpOidType = SnmpOidType.TimeTicks; break;
                case SnmpVariableType.NSAP:                 snmpOidType = SnmpOidType.NSAP; break;
                case SnmpVariableType.NoSuchInstance:       snmpOidType = SnmpOidType.NoSuchInstanceException; break;
                case SnmpVariableType.NoSuchObject:         snmpOidType = SnmpOidType.NoSuchObjectException; break;
            }

            if (snmpOidType == SnmpOidType.Null)
            {
                this.ThrowExceptionMessageWithLogging(new SnmpSettingException(variable.Type.ToString()));
            }

            // The value text comes from the type the caller asked for (oidtype), while the
            // setting's own type comes from what the device actually returned.
            SnmpSetting snmpSetting = new SnmpSetting(variable.ObjectIdentifier, snmpOidType, variable.ToString(oidtype));

            if (variable is SnmpOctetStringVariable)
            {
                var snmpOctetStringVariable = variable as SnmpOctetStringVariable;
                if (snmpOctetStringVariable.ValueByteArray != null)
                {
                    // The raw bytes are kept as well as the string, because converting a binary
                    // octet string to text can lose bytes.
                    snmpSetting.ValueByteArray = snmpOctetStringVariable.ValueByteArray;
                }
            }

            return snmpSetting;
        }

        /// <summary>
        /// Converts a setting into an NTW snmp variable.
        /// </summary>
        /// <param name="setting">SNMP Setting from EAP Network Library</param>
        /// <returns>
        /// SNMP setting converted to SnmpVariable for NTW SNMP library.
        /// </returns>
        private SnmpVariable GetSnmpVariableBySetting(SnmpSetting setting)
        {
            SnmpVariable variable = null;
            try
            {
                switch (setting.Oidtype)
                {
                    case SnmpOidType.Integer:
                        // Numbers are parsed with the invariant culture, so the same text gives
                        // the same value on any machine locale. A malformed value raises
                        // FormatException, which becomes an SnmpSettingException below; an
                        // out-of-range value raises OverflowException, which is not caught here.
                        variable = new SnmpIntegerVariable(setting.Oid, int.Parse(setting.Value, CultureInfo.InvariantCulture));
                        break;
                    case SnmpOidType.UnsignedInteger:
                        variable = new SnmpUnsignedIntegerVariable(setting.Oid, uint.Parse(setting.Value, CultureInfo.InvariantCulture));
                        break;
                    case SnmpOidType.IntegerString:
                        // Convert string to integer string
                        byte[] integerStringBuffer = setting.Value.ToIntegerStringBytes();
                        variable = new SnmpOctetStringVariable(setting.Oid, integerStringBuffer);
                        break;
                    case SnmpOidType.HexString:
                        // Could be de-obfs buffer or actual hex string so marked as Hex String
                        byte[] hexstringbuffer = setting.Value.ToHexByteArray();
                        variable = new SnmpOctetStringVariable(setting.Oid, hexstringbuffer);
                        break;
                    case SnmpOidType.OctetString:
                        variable = new SnmpOctetStringVariable(setting.Oid, setting.Value);
                        break;
                    case SnmpOidType.HPProprietaryOctetString:
                        // PJLs must be specially marked because there is no other way to tell them apart from regular octet strings.
                        // All PJLs must start with this byte sequence: <0x1b>%-12345X@PJL
                        List<byte> byteList = new List<byte> { 1, 21 };
                        // ASCII encoding turns any non-ASCII character in the value into '?'.
                        byteList.AddRange(System.Text.Encoding.ASCII.GetBytes(setting.Value));
                        variable = new SnmpOctetStringVariable(setting.Oid, byteList.ToArray());
                        break;
                    case SnmpOidType.ObjectIdentifier:
                        variable = new SnmpObjectIdentifierVariable(setting.Oid, setting.Value);
                        break;
                    case SnmpOidType.IPAddress:
                        variable = new SnmpIPAddressVariable(setting.Oid, setting.Value);
                        break;
                    case SnmpOidType.Counter32:
                        variable = new SnmpCounter32Variable(setting.Oid, uint.Parse(setting.Value, CultureInfo.InvariantCulture));
                        break;
                    case SnmpOidType.Counter64:
                        variable = new SnmpCounter64Variable(setting.Oid, ulong.Parse(setting.Value, CultureInfo.InvariantCulture));
                        break;
                    case SnmpOidType.TimeTicks:
                        variable = new SnmpTimeTicksVariable(setting.Oid, uint.Parse(setting.Value, CultureInfo.InvariantCulture));
                        break;
                    case SnmpOidType.NSAP:
                        variable = new SnmpNSAPVariable(setting.Oid, setting.Value);
                        break;
                    case SnmpOidType.Gauge32:
                        variable = new SnmpUnsignedIntegerVariable(setting.Oid, uint.Parse(setting.Value, CultureInfo.InvariantCulture));
                        break;
                    case SnmpOidType.RealNumberString:
                        variable = new SnmpOctetStringVariable(setting.Oid, setting.Value.ToRealNumberStringBytes());
                        break;
                }

                // A type with no case above (for example Null or an exception type) leaves the
                // variable null and is reported as unhandled.
                if (variable == null)
                {
                    this.ThrowExceptionMessageWithLogging(new SnmpSettingException("Unhandled type: " + setting.Oidtype));
                }
            }
            catch (FormatException fe)
            {
                this.ThrowExceptionMessageWithLogging(new SnmpSettingException(fe.Message, fe));
            }

            return variable;
        }

        /// <summary>        
        /// Gets the specified OID from the specified device.        
        /// </summary>        
        /// <param name = "device">Device to get a value from.</param>        
        /// <param name = "setting">SNMP setting for OID and return type of the OID value to get.</param>        
        /// <param name = "milliseconds">Timeout to wait for device in milliseconds</param>        
        /// <returns>
        /// Snmp variable results
        /// </returns>        
        private SnmpVariableCollection Get(DeviceAddress device, SnmpSetting setting, int milliseconds)
        {
            using (IEapSnmpProtocolManager manager = this.GetManager(
                device, 
                SnmpManagerOperationType.Read, 
                setting))
            {
                return manager.Get(device, setting.Oid, milliseconds);
            }
        }

        /// <summary>        
        /// Gets the specified OIDs from the specified device and returns the values as strings.        
        /// </summary>        
        /// <param name="address">Device to get a value from.</param>        
        /// <param name="settings">SNMP settings that designate the OIDs and return type of value of each variable to get.</param>        
        /// <returns>List of settings string values.</returns>        
        public List<string> GetValues(DeviceAddress address, List<SnmpSetting> settings)
        {            
            List<string> snmpResults = new List<string>();
            SnmpVariableCollection collection = this.Get(address, settings);            
            
            foreach (SnmpVariable variable in collection)
            {                
                snmpResults.Add(variable.ToString());            
            }            
            
            return snmpResults;        
        }

        /// <summary>        
        /// Gets the specified OIDs from the specified device.        
        /// </summary>        
        /// <param name="device">Device to get a value from.</param>        
        /// <param name="settings">SNMP settings that designate the OIDs and return type of value of each variable to get.</param>        
        /// <returns>Snmp variable results.</returns>        
        private SnmpVariableCollection Get(DeviceAddress device, List<SnmpSetting> settings)
        {
            // This string only labels log and exception messages; it is not a cache lookup key.
            string cacheKey = "Snmp.Get(" + device.HostAddress + ", " + settings.Count + " oids)";
            string exceptionMessage = string.Empty;
            SnmpVariableCollection snmpResult = null;            
           
            try
            {                
                // All OIDs share one manager built from the first setting, so the version and
                // credentials of the first setting apply to the whole batch. An empty list throws
                // from First().
                using (IEapSnmpProtocolManager manager = this.GetManager(device, SnmpManagerOperationType.Read, settings.First()))
                {                    
                    // When any walk is present, walks run one by one and plain Gets are then sent
                    // as one multi-OID request. GetNext settings in a mixed list are dropped on
                    // this path, while with no walk each is sent as a GetNext below.
                    if (settings.Exists(a => a.GetOperation == SnmpGetOperationType.SnmpWalk))
                    {
                        List<SnmpSetting> snmpWalkSettings = settings.FindAll(a => a.GetOperation == SnmpGetOperationType.SnmpWalk);
                        snmpResult = new SnmpVariableCollection();
                        foreach (SnmpSetting setting in snmpWalkSettings)
                        {
                            var workingResult = manager.Walk(
                                device, 
                                setting.Oid, 
                                settings.First().Timeout.TimeoutMillis);
                            foreach (SnmpVariable item in workingResult)
                            {
                                snmpResult.Add(item);
                            }
                        }

                        if (settings.Exists(a => 
                            a.GetOperation == SnmpGetOperationType.SnmpGet 
                            && a.Oid != "NoIdentifier"))
                        {
                            List<SnmpSetting> snmpSetting = 
                                settings.FindAll(
                                    a => 
                                        a.GetOperation == SnmpGetOperationType.SnmpGet 
                                        && a.Oid != "NoIdentifier");
                            var workingResult = manager.Get(
                                device, 
                                snmpSetting.Select(setting => setting.Oid).ToArray(),
                                snmpSetting.First().Timeout.TimeoutMillis);
                            foreach (SnmpVariable item in workingResult)
                            {
                                snmpResult.Add(item);
                            }
                        }
                    }
                    else
                    {
                        string[] getOids = settings.Where(setting => setting.GetOperation != SnmpGetOperationType.SnmpGetNext).Select(setting => setting.Oid).ToArray();
                        snmpResult = getOids.Length == 0 ? new SnmpVariableCollection() : manager.Get(
                            device, 
                            getOids,
                            settings.First().Timeout.TimeoutMillis);
                        foreach (SnmpSetting setting in settings.FindAll(a => a.GetOperation == SnmpGetOperationType.SnmpGetNext))
                        {
                            foreach (SnmpVariable item in manager.GetNext(device, setting.Oid, settings.First().Timeout.TimeoutMillis))
                            {
                                snmpResult.Add(item);
                            }
                        }
                    }
                }
            }
            catch (ResolveException re)
            {
                exceptionMessage = cacheKey + " resolve failed.";                
                this.ThrowExceptionMessageWithLogging(new SnmpSettingException(exceptionMessage, re));
            }
            catch (SnmpManagementException e)
            {
                // With no SNMP message attached, the library got no reply at all, so this is
                // reported as a timeout.
                if (e.SnmpMessage == null)
                {
                    exceptionMessage = cacheKey + " timed out.";
                    this.ThrowExceptionMessageWithLogging(new EapNetworkTimeoutException(exceptionMessage, e));
                }
                else
                {
                    if (e.SnmpMessage.PDU != null && e.SnmpMessage.PDU.Variables.Count > 0)
                    {
                        Manager.Log.DebugFormat(
                            "{0} {1} variables found in exception",                            
                            cacheKey, 
                            e.SnmpMessage.PDU.Variables.Count);                        
                        foreach (SnmpVariable variable in e.SnmpMessage.PDU.Variables)
                        {
                            Manager.Log.DebugFormat(                                
                                "{0}: {1}",                                
                                cacheKey, 
                                variable.ObjectIdentifier);                        
                        }

                        // A report PDU carrying one of these USM or MPD counter OIDs is turned
                        // into a typed security exception; the first match throws, so later
                        // variables are not examined.
                        foreach (SnmpVariable variable in e.SnmpMessage.PDU.Variables)
                        {                            
                            switch (variable.ObjectIdentifier)
                            {                                
                                case "1.3.6.1.6.3.15.1.1.6.0": this.ThrowExceptionMessageWithLogging(new SnmpUsmStatsDecryptionErrorsException(variable.ToString())); break;                                
                                case "1.3.6.1.6.3.15.1.1.2.0": this.ThrowExceptionMessageWithLogging(new SnmpUsmStatsNotInTimeWindowsException(variable.ToString())); break;                                
                                case "1.3.6.1.6.3.15.1.1.4.0": this.ThrowExceptionMessageWithLogging(new SnmpUsmStatsUnknownEngineIDsException(variable.ToString())); break;                                
                                case "1.3.6.1.6.3.15.1.1.3.0": this.ThrowExceptionMessageWithLogging(new SnmpUsmStatsUnknownUserNamesException(variable.ToString())); break;                                
                                case "1.3.6.1.6.3.15.1.1.1.0": this.ThrowExceptionMessageWithLogging(new SnmpUsmStatsUnsupportedSecLevelsException(variable.ToString())); break;                                
                                case "1.3.6.1.6.3.15.1.1.5.0": this.ThrowExceptionMessageWithLogging(new SnmpUsmStatsWrongDigestsException(variable.ToString())); break;                                
                                case "1.3.6.1.6.3.12.1.5.0": this.ThrowExceptionMessageWithLogging(new SnmpUsmUnknownContextException(variable.ToString())); break;                                
                                case "1.3.6.1.6.3.11.2.1.3.0": this.ThrowExceptionMessageWithLogging(new SnmpUsmUnknownPduException(variable.ToString())); break;                            
                            }                        
                        }                    
                    }
                    
                    exceptionMessage = cacheKey + " failed. SnmpMessage - "+ e.SnmpMessage;
                    
                    // NoSuchName is thrown directly without the logging helper, so this expected
                    // miss for an absent OID does not go through the error log.
                    if (e.Message.Contains("NoSuchName"))
                    {
                        throw new SnmpSettingException(exceptionMessage, e);
                    }
                    else
                    {
                        this.ThrowExceptionMessageWithLogging(new SnmpSettingException(exceptionMessage, e));
                    }
                }
            }
            catch (SnmpException e)
            {
                // The timeout is detected by matching the library's message text, so a change in
                // that wording turns timeouts into generic SNMP errors.
                if (e.Message.Contains("did not receive a response from the remote host in time"))
                {
                    this.ThrowExceptionMessageWithLogging(new EapNetworkTimeoutException("Timeout", e));
                }
                else
                {
                    this.ThrowExceptionWithLogging(new SnmpSettingException("Unknown SNMP exception", e));
                }
            }
            catch (SocketException socketException)
            {                
                this.ThrowExceptionMessageWithLogging(new SnmpSocketException("SNMP Socket Exception", socketException));
            }

            // Reached with null only when a catch block did not throw; an empty collection is
            // allowed through and logged as an error below.
            if (snmpResult == null)
            {                
                exceptionMessage = cacheKey + " returned empty collection.";
                this.ThrowExceptionMessageWithLogging(new SnmpSettingException(exceptionMessage));
            }
            
            if (snmpResult.Count > 1)            
            {                
                Manager.Log.DebugFormat("  {0} entry multivarbind received", snmpResult.Count);
            }
            else if (snmpResult.Count == 0)
            {
                Log.Error("  Snmp.Get: Empty response received for request with " + settings.Count + " oids(" + string.Join(",", settings.Select(s => s.Oid)) + ")");
            }

            return snmpResult;
        }

        /// <summary>
        /// Gets the specified OID from the specified device.
        /// </summary>
        /// <param name="device">Device to get a value from.</param>
        /// <param name="setting">The setting.</param>
        /// <returns>
        /// Snmp variable results.
        /// </returns>
        private SnmpVariableCollection Get(DeviceAddress device, SnmpSetting setting)
        {
            string cacheKey = "Snmp.Get(" + device.HostAddress + ", " + setting.Oid + ")";
            string exceptionMessage;
            SnmpVariableCollection snmpResult = null;

            try
            {
                using (IEapSnmpProtocolManager manager = this.GetManager(device, SnmpManagerOperationType.Read, setting))
                {
                    // Only GetNext and plain Get are handled for a single setting; a Walk setting
                    // falls through to a plain Get of its OID.
                    if (setting.GetOperation == SnmpGetOperationType.SnmpGetNext)
                    {
                        snmpResult = manager.GetNext(device, setting.Oid, setting.Timeout.TimeoutMillis);
                    }
                    else
                    {
                        snmpResult = manager.Get(device, setting.Oid, setting.Timeout.TimeoutMillis);
                    }
                }
            }
            catch (ResolveException re)
            {
                exceptionMessage = cacheKey + " resolve failed.";
                this.ThrowExceptionMessageWithLogging(new SnmpSettingException(exceptionMessage, re));
            }
            catch (SnmpManagementException e)
            {
                if (e.SnmpMessage == null)
                {
                    exceptionMessage = cacheKey + " timed out.";
                    this.ThrowExceptionMessageWithLogging(new EapNetworkTimeoutException(exceptionMessage, e));
                }
                else
                {
                    if (e.SnmpMessage.PDU != null && e.SnmpMessage.PDU.Variables.Count > 0)
                    {
                        Manager.Log.DebugFormat("{0} {1} variables found in exception", cacheKey,
                            e.SnmpMessage.PDU.Variables.Count);
                        foreach (SnmpVariable variable in e.SnmpMessage.PDU.Variables)
                        {
                            Manager.Log.DebugFormat("{0}: {1}", cacheKey, variable.ObjectIdentifier);
                        }

                        foreach (SnmpVariable variable in e.SnmpMessage.PDU.Variables)
                        {
                            switch (variable.ObjectIdentifier)
                            {
                                case "1.3.6.1.6.3.15.1.1.6.0": this.ThrowExceptionMessageWithLogging(new SnmpUsmStatsDecryptionErrorsException(variable.ToString())); break;
                                case "1.3.6.1.6.3.15.1.1.2.0": this.ThrowExceptionMessageWithLogging(new SnmpUsmStatsNotInTimeWindowsException(variable.ToString())); break;
                                case "1.3.6.1.6.3.15.1.1.4.0": this.ThrowExceptionMessageWithLogging(new SnmpUsmStatsUnknownEngineIDsException(variable.ToString())); break;
                                case "1.3.6.1.6.3.15.1.1.3.0": this.ThrowExceptionMessageWithLogging(new SnmpUsmStatsUnknownUserNamesException(variable.ToString())); break;
                                case "1.3.6.1.6.3.15.1.1.1.0": this.ThrowExceptionMessageWithLogging(new SnmpUsmStatsUnsupportedSecLevelsException(variable.ToString())); break;
                                case "1.3.6.1.6.3.15.1.1.5.0": this.ThrowExceptionMessageWithLogging(new SnmpUsmStatsWrongDigestsException(variable.ToString())); break;
                                case "1.3.6.1.6.3.12.1.5.0": this.ThrowExceptionMessageWithLogging(new SnmpUsmUnknownContextException(variable.ToString())); break;
                                case "1.3.6.1.6.3.11.2.1.3.0": this.ThrowExceptionMessageWithLogging(new SnmpUsmUnknownPduException(variable.ToString())); break;
                            }
                        }
                    }

                    exceptionMessage = cacheKey + " failed. SnmpMessage - " + e.SnmpMessage;
                    if (e.Message.Contains("NoSuchName"))
                    {
                        throw new SnmpSettingException(exceptionMessage, e);
                    }
                    else
                    {
                        this.ThrowExceptionMessageWithLogging(new SnmpSettingException(exceptionMessage, e));
                    }
                }
            }
            catch (SnmpException e)
            {
                if (e.Message.Contains("did not receive a response from the remote host in time"))
                {
                    this.ThrowExceptionMessageWithLogging(new EapNetworkTimeoutException("timed out", e));
                }
                else
                {
                    this.ThrowExceptionMessageWithLogging(new SnmpSettingException("encountered an unknown SNMP exception=", e));
                }
            }
            catch (SocketException socketException)
            {
                // No space separates the key from the text that follows, so the message reads as
                // one run-on string.
                this.ThrowExceptionMessageWithLogging(new SnmpSocketException(cacheKey + "encountered and SNMP Socket Exception with error code=" + socketException.SocketErrorCode, socketException));
            }

            if (snmpResult == null)
            {
                exceptionMessage = cacheKey + " returned empty collection.";
                this.ThrowExceptionMessageWithLogging(new SnmpSettingException(exceptionMessage));
            }
            
            if (snmpResult.Count > 1)
            {
                Manager.Log.DebugFormat("received a multivarbind response with {0} oids.", snmpResult.Count);
            }
            else if (snmpResult.Count == 0)
            {
                Manager.Log.Error("Received an empty response to an SNMP request with oid=" + setting.Oid);
            }

            return snmpResult;
        }

        /// <summary>
        /// Gets the setting value.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="setting">The setting.</param>
        /// <returns>Setting.</returns>
        public override string GetSettingValue(DeviceAddress device, Setting setting)
        {
            return this.GetSettingValue(device, (SnmpSetting)setting);
        }

        /// <summary>
        /// Gets the setting values in a single SnmpGet request.
        /// Uses cached values if any and only adds missing settings to the Snmp GetRequest.
        /// </summary>
        /// <param name="device"> The device to get the setting values from.</param>
        /// <param name="settings"> The settings to get values for from the device.</param>
        /// <returns>
        /// List of SnmpSetting objects or null when all device settings are cached.
        /// List will contain unique settings with associated values.
        /// Caller needs to figure out which values in the list go with which requests.
        /// The order of the list can be different from the list of settings passed in.
        /// </returns>
        public List<SnmpSetting> GetSettingValue(DeviceAddress device, List<SnmpSetting> settings)
        {
            // Client cache hits are added first, then device cache hits, so one OID can appear
            // twice when both caches hold it.
            List<SnmpSetting> results = new List<SnmpSetting>();
            //// Go through the setting list and grab any values from the cache first
            foreach (SnmpSetting setting in settings)
            {
                this.ValidateSnmpGetParameters(device.HostAddress, setting);
                SnmpSetting clientSetting = this.clientCache.Find(device.HostAddress, this.GetClientCacheKey(setting));
                if (clientSetting != null)
                {
                    Manager.Log.DebugFormat("Snmp.GetSettingValue ({0},{1})({2}) (client cache)", device.HostAddress, clientSetting.Oid, clientSetting.Value);
                    results.Add(clientSetting);
                }

                string cacheKey = this.GetDeviceCacheKey(device, setting);
                SnmpVariableCollection variableCollection = this.deviceCache.Find(device.HostAddress, cacheKey);
                ////  We have an SNMP Variable for the oids requested, convert them to SNMP Settings for the client.
                ////  Two things in play her the Device IP and the OID.
                if (variableCollection != null)
                {
                    foreach (SnmpVariable variable in variableCollection)
                    {
                        // The cached variables are converted using the type requested now, not the
                        // type stored when they were cached.
                        SnmpSetting convertedSetting = this.GetSnmpSettingByVariable(variable, setting.Oidtype);
                        if (convertedSetting != null)
                        {
                            Manager.Log.DebugFormat("Snmp.GetSettingValue ({0},{1})({2}) (device cache)", device.HostAddress, convertedSetting.Oid, convertedSetting.Value);
                            results.Add(convertedSetting);
                        }
                    }
                }
            }

            //// Now make a list of the missing settings, use Get Next as well, it will be added to the request again.
            List<SnmpSetting> settingsToGet = new List<SnmpSetting>();
            List<SnmpSetting> nextSettings = new List<SnmpSetting>();
            List<SnmpSetting> snmpWalkSettings = new List<SnmpSetting>();

            foreach (SnmpSetting setting in settings)
            {
                // An OID already answered from either cache is not sent again; matching is by OID
                // alone, so two settings with one OID but different operations are treated as
                // answered. A walk counts as answered by the rows cached under its root.
                if (results.Find(x => x.Oid == setting.Oid || (setting.GetOperation == SnmpGetOperationType.SnmpWalk && x.Oid.StartsWith(setting.Oid))) == null)
                {
                    settingsToGet.Add(setting);
                    if (setting.GetOperation == SnmpGetOperationType.SnmpGetNext)
                    {
                        nextSettings.Add(setting);
                    }
                    else if (setting.GetOperation == SnmpGetOperationType.SnmpWalk)
                    {
                        snmpWalkSettings.Add(setting);
                    }
                }
            }

            if (settingsToGet.Count > 0)
            {
                // Throws when the whole request fails, so cached results gathered above are lost
                // in that case.
                SnmpVariableCollection snmpResults = this.Get(device, settingsToGet);
                if (snmpResults.Count > 0)
                {
                    foreach (SnmpVariable returnVariable in snmpResults)
                    {                        
                        // Find corresponding query OIDs and then convert 
                        // to NTW SnmpSetting and add them to the response list
                        var originalSetting = settingsToGet.Find(x => x.Oid == returnVariable.ObjectIdentifier);
                        if (originalSetting == null)
                        {
                            if (settingsToGet.Exists(x => x.GetOperation == SnmpGetOperationType.SnmpWalk))
                            {
                                originalSetting = snmpWalkSettings.Find(x =>
                                        returnVariable.ObjectIdentifier.StartsWith(x.Oid)
                                        && returnVariable.GetObjectValue() != null);
                            }
                            else if (settingsToGet.Exists(x => x.GetOperation == SnmpGetOperationType.SnmpGetNext))
                            {
                                // Only consulted when no walk setting is present in the request.
                                originalSetting = nextSettings.Find(x => returnVariable.ObjectIdentifier.StartsWith(x.Oid));
                                if (originalSetting != null)
                                {
                                    List<SnmpVariable> variableCollection = new List<SnmpVariable>();
                                    // Every reply under the GetNext base OID is gathered here at
                                    // once, and the setting is then removed from nextSettings so
                                    // later replies under the same base are not claimed again.
                                    foreach (SnmpVariable tempVariable in snmpResults)
                                    {
                                        if (tempVariable.ObjectIdentifier.StartsWith(originalSetting.Oid))
                                        {
                                            variableCollection.Add(tempVariable);
                                        }
                                    }

                                    SnmpSetting snmpSetting = originalSetting;
                                    foreach (SnmpVariable workingVariable in variableCollection)
                                    {
                                        // The first variable is cached under the original
                                        // request's key; each later one is cached under the key of
                                        // the setting made from the previous variable, chaining
                                        // the results as successive GetNext answers.
                                        string workingCacheKey = this.GetDeviceCacheKey(device, snmpSetting);
                                        this.deviceCache.Add(
                                            device.HostAddress,
                                            workingCacheKey,
                                            new SnmpVariableCollection { workingVariable });

                                        snmpSetting = this.GetSnmpSettingByVariable(workingVariable, this.GetSnmpOidTypeFromVariableType(workingVariable.Type));
                                        snmpSetting.GetOperation = SnmpGetOperationType.SnmpGetNext;

                                        results.Add(snmpSetting);
                                        Manager.Log.DebugFormat("Snmp.GetSettingValue({0},{1})({2}) (device)", device.HostAddress, snmpSetting.Oid, snmpSetting.Value);
                                    }

                                    // After the loop, snmpSetting is the last converted variable,
                                    // so a synthetic end-of-table marker is cached as the GetNext
                                    // answer for that last OID.
                                    string nonWorkingCacheKey = this.GetDeviceCacheKey(device, snmpSetting);
                                    this.deviceCache.Add(
                                        device.HostAddress,
                                        nonWorkingCacheKey,
                                        new SnmpVariableCollection { this.GetNonTableOidResponse(originalSetting.Oid) });
                                    nextSettings.Remove(originalSetting);
                                    // This skips the common handling below, which would otherwise
                                    // add the same variable a second time.
                                    continue;
                                }
                            }
                        }
                        
                        if (originalSetting != null)
                        {
                            SnmpSetting convertedSetting = this.GetSnmpSettingByVariable(returnVariable, originalSetting.Oidtype);
                            string workingCacheKey = this.GetDeviceCacheKey(device, originalSetting);

                            // The rows of a walk share the walk setting's key, so they are gathered
                            // in one cached collection.
                            SnmpVariableCollection walkRows = originalSetting.GetOperation == SnmpGetOperationType.SnmpWalk
                                ? this.deviceCache.Find(device.HostAddress, workingCacheKey) : null;
                            if (walkRows != null)
                            {
                                walkRows.Add(returnVariable);
                            }
                            else
                            {
                                this.deviceCache.Add(
                                    device.HostAddress,
                                    workingCacheKey,
                                    new SnmpVariableCollection { returnVariable });
                            }
                            results.Add(convertedSetting);
                            Manager.Log.DebugFormat("Snmp.GetSettingValue({0},{1})({2}) (device)", device.HostAddress, convertedSetting.Oid, convertedSetting.Value);
                        }
                    }
                }
            }

            return results;
        }

        private SnmpVariable GetNonTableOidResponse(string baseOid)
        {
            // Builds a sibling OID by adding one to the last arc, e.g. "1.3.6.1.2.1.1.5" becomes
            // "1.3.6.1.2.1.1.6", holding the integer 1. The last arc must parse as an int, or this
            // throws.
            string[] oidParts = baseOid.Split('.');
            int oidPartsAsInt = int.Parse(oidParts[oidParts.Count() - 1]);
            oidPartsAsInt += 1;
            oidParts[oidParts.Count() - 1] = oidPartsAsInt.ToString();
            return new SnmpIntegerVariable(string.Join(".",oidParts), 1);
        }

        /// <summary>
        /// Unlike GetSnmpSettingByVariable, Gauge32 is not mapped here and comes back as Null.
        /// </summary>
        private SnmpOidType GetSnmpOidTypeFromVariableType(SnmpVariableType variableType)
        {
            SnmpOidType snmpOidType = SnmpOidType.Null;

            switch (variableType)
            {
                case SnmpVariableType.Integer:              snmpOidType = SnmpOidType.Integer; break;
                case SnmpVariableType.UnsignedInteger:      snmpOidType = SnmpOidType.UnsignedInteger; break;
                case SnmpVariableType.OctetString:          snmpOidType = SnmpOidType.OctetString; break;
                case SnmpVariableType.ObjectIdentifier:     snmpOidType = SnmpOidType.ObjectIdentifier; break;
                case SnmpVariableType.IpAddress:            snmpOidType = SnmpOidType.IPAddress; break;
                case SnmpVariableType.Counter32:            snmpOidType = SnmpOidType.Counter32; break;
                case SnmpVariableType.Counter64:            snmpOidType = SnmpOidType.Counter64; break;
                case SnmpVariableType.TimeTicks:            snmpOidType = SnmpOidType.TimeTicks; break;
                case SnmpVariableType.NSAP:                 snmpOidType = SnmpOidType.NSAP; break;
                case SnmpVariableType.NoSuchInstance:       snmpOidType = SnmpOidType.NoSuchInstanceException; break;
                case SnmpVariableType.NoSuchObject:         snmpOidType = SnmpOidType.NoSuchObjectException; break;
            }

            return snmpOidType;
        }

        /// <summary>
        /// Sets the setting value on the device.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="setting">The setting.</param>
        public override void SetSettingValue(DeviceAddress device, Setting setting)
        {
            this.SetSettingValue(device, (SnmpSetting)setting);
        }

        /// <summary>
        /// Gets the specified OID from the specified device.
        /// </summary>
        /// <param name="device">Device to set a value to.</param>
        /// <param name="setting">The setting.</param>
        /// <returns>
        /// Setting value of OID.
        /// </returns>
        public string GetSettingValue(DeviceAddress device, SnmpSetting setting)
        {
            return this.GetSetting(device, setting).Value;
        }

        /// <summary>
        /// Gets the specified OID from the specified device.
        /// </summary>
        /// <param name="device">Device to set a value to.</param>
        /// <param name="setting">The setting.</param>
        /// <returns>Setting.</returns>
        public SnmpSetting GetSetting(DeviceAddress device, SnmpSetting setting)
        {
            string host = device.HostAddress;
            this.ValidateSnmpGetParameters(host, setting);

            // Get setting from the client cache first
            SnmpSetting clientSetting = this.clientCache.Find(host, this.GetClientCacheKey(setting));
            // A pending write shadows the device: reads return the value about to be written until
            // WriteBackCache sends and clears it.
            if (clientSetting != null)
            {
                Manager.Log.DebugFormat("Snmp.GetSettingValue ({0},{1})({2}) (client cache)", host, setting.Oid, clientSetting.Value);
                return clientSetting;
            }

            // Get setting from the device cache or query the device
            string valueFromCache = "device cache";

            string cacheKey = this.GetDeviceCacheKey(device, setting);
            SnmpVariableCollection variableCollection = this.deviceCache.Find(host, cacheKey);
            if (variableCollection == null)
            {
                variableCollection = this.Get(device, setting);
                // An empty reply is neither cached nor converted, so the method returns null and
                // the next call asks the device again.
                if (variableCollection.Count > 0)
                {
                    // Only the first variable is checked and used; further variables in a
                    // multi-varbind reply are ignored.
                    if (variableCollection[0].Type == SnmpVariableType.NoSuchObject
                        || variableCollection[0].Type == SnmpVariableType.NoSuchInstance)
                    {
                        // Thrown directly and not cached, so a missing OID is queried again on
                        // every call.
                        throw new SnmpSettingException("Error Type=NoSuchName Error Index=1, oid=" + variableCollection[0].ObjectIdentifier);
                    }
                    else
                    {
                        this.deviceCache.Add(host, cacheKey, variableCollection);
                    }
                }

                valueFromCache = "device";
            }

            // Create return setting
            if (variableCollection.Count > 0)
            {
                clientSetting = this.GetSnmpSettingByVariable(variableCollection[0], setting.Oidtype);
                clientSetting.Version = setting.Version;
            }

            Manager.Log.DebugFormat("Snmp.GetSettingValue ({0},{1}) = {2} ({3})", host, setting.Oid, clientSetting == null ? "NOVALUE" : clientSetting.Value, valueFromCache);
            return clientSetting;
        }

        /// <summary>
        /// Sets the OID using the value.
        /// </summary>
        /// <param name="device">Device to set a value to.</param>
        /// <param name="setting">SNMP setting for OID and value to set.</param>
        /// <param name="collection">Collection to be set.</param>
        private void Set(DeviceAddress device, SnmpSetting setting, SnmpVariableCollection collection)
        {
            string host = device.HostAddress;

            string cacheKey = "Snmp.Set(" + host + "," + collection.Count + " varbind(s))";
            string exceptionMessage;
            try
            {
                using (IEapSnmpProtocolManager manager = this.GetManager(device, SnmpManagerOperationType.Write, setting))
                {
                    ////  The NtwSnmp provider has occasional timeouts for large OID collections.
                    ////  Add a time factor per number of SNMP Variables.
                    ////  Cap the timeout at 30 seconds.
                    int totalTimeout = (collection.Count * (setting.Timeout.TimeoutMillis - 300)) + 300;
                    // The cap also bounds large batches: 20 variables at 2000 ms would give 34300
                    // ms and is cut to 30000.
                    totalTimeout = totalTimeout > 30000 ? 30000 : totalTimeout;
                    manager.Set(device, collection, totalTimeout);
                }
            }
            catch (ResolveException re)
            {
                exceptionMessage = cacheKey + " resolve failed.";
                this.ThrowExceptionMessageWithLogging(new SnmpSettingException(exceptionMessage, re));
            }
            catch (SnmpManagementException e)
            {
                if (e.SnmpMessage == null)
                {
                    exceptionMessage = cacheKey + " timed out.";
                    this.ThrowExceptionMessageWithLogging(new EapNetworkTimeoutException(exceptionMessage, e));
                }
                else
                {
                    if (e.SnmpMessage.PDU != null && e.SnmpMessage.PDU.Variables.Count > 0)
                    {
                        foreach (SnmpVariable variable in e.SnmpMessage.PDU.Variables)
                        {
                            switch (variable.ObjectIdentifier)
                            {
                                case "1.3.6.1.6.3.15.1.1.6.0": this.ThrowExceptionMessageWithLogging(new SnmpUsmStatsDecryptionErrorsException(variable.ToString())); break;
                                case "1.3.6.1.6.3.15.1.1.2.0": this.ThrowExceptionMessageWithLogging(new SnmpUsmStatsNotInTimeWindowsException(variable.ToString())); break;
                                case "1.3.6.1.6.3.15.1.1.4.0": this.ThrowExceptionMessageWithLogging(new SnmpUsmStatsUnknownEngineIDsException(variable.ToString())); break;
                                case "1.3.6.1.6.3.15.1.1.3.0": this.ThrowExceptionMessageWithLogging(new SnmpUsmStatsUnknownUserNamesException(variable.ToString())); break;
                                case "1.3.6.1.6.3.15.1.1.1.0": this.ThrowExceptionMessageWithLogging(new SnmpUsmStatsUnsupportedSecLevelsException(variable.ToString())); break;
                                case "1.3.6.1.6.3.15.1.1.5.0": this.ThrowExceptionMessageWithLogging(new SnmpUsmStatsWrongDigestsException(variable.ToString())); break;
                                case "1.3.6.1.6.3.12.1.5.0": this.ThrowExceptionMessageWithLogging(new SnmpUsmUnknownContextException(variable.ToString())); break;
                                case "1.3.6.1.6.3.11.2.1.3.0": this.ThrowExceptionMessageWithLogging(new SnmpUsmUnknownPduException(variable.ToString())); break;
                            }
                        }
                    }

                    exceptionMessage = cacheKey + " failed. SnmpMessage - " + e.SnmpMessage;
                    this.ThrowExceptionMessageWithLogging(new SnmpSettingException(exceptionMessage, e));
                }
            }

            // This checks the request collection, not a reply, so it fails only when nothing was
            // sent.
            if (collection.Count == 0)
            {
                exceptionMessage = cacheKey + " returned empty collection.";
                this.ThrowExceptionMessageWithLogging(new SnmpSettingException(exceptionMessage));
            }

            Manager.Log.DebugFormat("  Snmp.Set: Successfully committed collection, received {0} varbind response.", collection.Count);
        }

        /// <summary>
        /// Sets the setting value on the device.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="setting">The setting.</param>
        public void SetSettingValue(DeviceAddress device, SnmpSetting setting)
        {
            string host = device.HostAddress;
            this.ValidateSnmpSetParameters(host, setting);
            // Nothing is sent here; the write waits in the client cache until WriteBackCache. A
            // later write to the same OID and get operation replaces it.
            this.clientCache.Add(host, this.GetClientCacheKey(setting), setting);

            if (setting.Oidtype == SnmpOidType.OctetString)
            {
                Manager.Log.DebugFormat(
                    "Snmp.SetSettingValue (" +
                    host + ", " +
                    setting.Oid + ", " +
                    setting.ObfuscateLogValue(Encoding.Default.GetString(setting.ValueByteArray)) +
                    ") (cached)");
            }
            else
            {
                Manager.Log.DebugFormat(
                    "Snmp.SetSettingValue (" +
                    host + ", " +
                    setting.Oid + ", " +
                    setting.ObfuscateLogValue(setting.Value) +
                    ") (cached)");
            }
        }

        /// <summary>
        /// Removes settings associated with the device.
        /// </summary>
        /// <param name="device">The device that requires cache cleaning</param>
        public void ClearCache(DeviceAddress device)
        {
            Log.Verbose("Snmp.ClearCache - SNMP cache size: " + this.deviceCache.Count + " - Attempting to remove " + device.HostAddress + " from the SNMP device cache.");
            this.deviceCache.Clear(device.HostAddress);
            Log.Verbose("Snmp.ClearCache - SNMP cache size: " + this.deviceCache.Count + " - Removed " + device.HostAddress + " from the SNMP device cache.");
        }

        /// <summary>
        /// Removes all settings from the cache.
        /// </summary>
        public void ClearCache()
        {
            //// the cache (dictionary) should handle locking so you don't have to do any clearing in here.
            this.deviceCache.Clear();
        }

        /// <summary>
        /// Commits all the settings on the device using the settings cached.
        /// </summary>
        /// <param name="device">The device to write the cached settings to.</param>
        public void WriteBackCache(DeviceAddress device)
        {
            string host = device.HostAddress;
            this.Validate(host, new SnmpSettingException("Host was not specified."));

            int maxSetDelay = 0;
            Dictionary<string, SnmpSetting> snmpSettings = this.clientCache.Find(host);
            List<SnmpSetting> cachedSettings = null;

            if (snmpSettings != null && snmpSettings.Count > 0)
            {
                cachedSettings = snmpSettings.Values.ToList();
            }

            if (cachedSettings == null)
            {
                // No pending writes means nothing is sent and nothing is verified.
                return;
            }

            Manager.Log.DebugFormat("Snmp.WriteBackCache: Clearing client and device caches for {0}", host);
            // Both caches are cleared before the send, so if building the variables or the Set
            // throws, the pending writes are already gone and must be queued again by the caller.
            this.clientCache.Clear(host);
            this.deviceCache.Clear(host);

            //// Make SNMP Variable Collection.
            SnmpVariableCollection snmpVariableCollection = new SnmpVariableCollection();
            foreach (SnmpSetting setting in cachedSettings)
            {
                Manager.Log.Debug("Snmp.WriteBackCache: Adding setting (" + setting.Oid + ", " + setting.Oidtype + ", " + setting.ObfuscateLogValue(setting.Value) + ") to collection");
                snmpVariableCollection.Add(this.GetSnmpVariableBySetting(setting));
                // One wait covers the whole batch, so it uses the longest delay any setting asks
                // for.
                maxSetDelay = Math.Max(maxSetDelay, setting.SetDelay);
            }

            // The last setting chooses version, credentials and timeout for the whole batch.
            // Dictionary order is not guaranteed, so which setting that is is not fixed.
            SnmpSetting lastSnmpSetting = cachedSettings.Last();
            if (lastSnmpSetting == null)
            {
                this.ThrowExceptionMessageWithLogging(new SnmpSettingException("Last setting in SNMP cache is not valid"));
            }

            List<Setting> requestedSettings = cachedSettings.ConvertAll(x => (Setting)x);
            try
            {
                this.Set(device, lastSnmpSetting, snmpVariableCollection);
            }
            catch (Exception e)
            {
                // Set failures go to the shared handler with the list of requested settings, so
                // the outcome depends on that handler rather than always aborting here.
                this.HandleException(ref requestedSettings, e);
            }

            Manager.Log.DebugFormat("Snmp.WriteBackCache: Waiting {0} seconds after commit...", maxSetDelay);
            // The delay is in seconds and is converted to milliseconds; the thread blocks for the
            // whole wait.
            Thread.Sleep(Manager.GetMilliseconds(maxSetDelay));

            Manager.Log.Debug("Snmp.WriteBackCache: Verifying settings");

            //// Manually clear the device cache to ensure we don't just get back the cached device data.
            this.deviceCache.Clear(host);
            List<Setting> failed = this.VerifySettings(device, requestedSettings);
            if (failed.Any())
            {
                this.ThrowExceptionMessageWithLogging(new SnmpSettingVerifyException("Failed to set " + failed.Count + " requested objects", failed));
            }

            Manager.Log.DebugFormat("Snmp.WriteBackCache: Successfully committed {0} cached settings on {1}", cachedSettings.Count, host);
        }

        /// <summary>
        /// Validates the specified parameters.
        /// </summary>
        /// <param name="host">The host.</param>
        /// <param name="setting">The setting.</param>
        public void ValidateSnmpGetParameters(string host, SnmpSetting setting)
        {
            this.Validate(host, new SnmpSettingException("Host was not specified."));
            this.Validate(setting, new SnmpSettingException("Snmp setting not specified."));
            this.Validate(setting.Oid, new SnmpSettingException("Snmp setting Oid not specified."));
            this.Validate(setting.DeviceCredentials, new SnmpSettingException("Credentials not specified"));

            if (setting.Version == SnmpVersionType.SnmpVersion3)
            {
                this.Validate(setting.DeviceCredentials.SnmpV3Username, new SnmpSettingException("SNMPv3 username not specified"));
                this.Validate(setting.DeviceCredentials.SnmpV3AuthenticationPassword, new SnmpSettingException("SNMPv3 authentication passphrase not specified"));
                this.Validate(setting.DeviceCredentials.SnmpV3PrivacyPassword, new SnmpSettingException("SNMPv3 privacy passphrase not specified"));
                this.Validate(setting.DeviceCredentials.SnmpV3ContextName, new SnmpSettingException("SNMPv3 context name not specified"));
            }
        }

        /// <summary>
        /// Validates the specified parameters.
        /// </summary>
        /// <param name="host">The host.</param>
        /// <param name="setting">The setting.</param>
        public void ValidateSnmpSetParameters(string host, SnmpSetting setting)
        {
            // Set needs everything a Get needs, plus a type and a value to write.
            this.ValidateSnmpGetParameters(host, setting);
            this.Validate(setting.Oidtype, new SnmpSettingException("Snmp setting Oidtype not specified."));
            this.Validate(setting.Value, new SnmpSettingException("Snmp setting Value not specified."));
        }

        /// <summary>
        /// Recv the engine ID from a device.
        /// </summary>
        /// <param name="address">The device IP address</param>
        /// <param name="timeout">The timeout to wait for the device to respond</param>
        /// <returns>The device engine ID</returns>
        public byte[] GetEngineID(DeviceAddress address, int timeout)
        {
            byte[] engineId = null;
            try
            {
                GetPdu pdu = new GetPdu { RequestID = 1 };
                SnmpVersion3 message = new SnmpVersion3 { PDU = pdu };
                // Using a null engine ID triggers the discovery mechanism that returns the device engine ID
                message.Header.MessageFlags = SnmpMessageFlags.Reportable;

                // The last argument, 3, is passed on to SnmpUdpClient.Request along with the
                // timeout.
                byte[] rbuffer = SnmpUdpClient.Request(address.HostAddress, message.Encode(), timeout, 3);
                if (rbuffer != null)
                {
                    message.Decode(rbuffer);
                    engineId = message.Header.AuthoritiveEngineInformation.EngineID;
                    EapLog.GalneVexLog.Debug("src=SnmpManager, method=GetEngineID, " +
                        string.Format(CultureInfo.InvariantCulture, "message=Retrieved engine id={0}", BitConverter.ToString(engineId).Replace("-", string.Empty)));
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a reply that does not decode, returns null instead of
                // throwing, so callers must check for null.
                engineId = null;
                Manager.Log.Error("src=SnmpManager, method=GetEngineID, " +
                     string.Format(CultureInfo.InvariantCulture, "message=Caught exception {0} ", ex.GetType()) +
                     string.Format(CultureInfo.InvariantCulture, "with message:{0} attempting to retrieve engine id.\n\nStack={1}\n\n", ex.Message, ex.StackTrace));
            }

            return engineId;
        }
    }
}
