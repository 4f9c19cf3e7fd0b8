/*
 * Carries SNMP messages to a device over HTTP instead of UDP. The public Get, GetNext and Set
 * calls build a PDU stamped with a fresh request ID and pass it to the subclass's
 * GetSnmpVariableCollection, which encodes it for its SNMP version, sends it through
 * ExecuteSnmpRequest and decodes the reply. ValidatePdu turns an error status in the reply into
 * SnmpSettingException, and Walk chains GetNext calls over a subtree. HTTP failures become the
 * program's network, timeout or device exceptions, except HTTP 403, which is handed to the
 * subclass's ThrowAuthenticationFailureException.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using NetToolWorks.Snmp;
using NetToolWorks.Snmp.Management;

namespace GalneVex
{
    public abstract class SnmpUsbManagerBase : IDisposable
    {
        /// <summary>
        /// Shared by every instance and subclass, so request IDs are unique across managers.
        /// </summary>
        protected static Int32 RequestId = 1;
        /// <summary>
        /// Interlocked.Increment returns the incremented value, so subtracting one gives the value
        /// before it: with RequestId at 1 a read returns 1 and leaves 2. Every read of this
        /// property consumes an ID, also across threads.
        /// </summary>
        public int RequestID => System.Threading.Interlocked.Increment(ref RequestId) - 1;

        public IPEndPoint LocalEndPoint { get; set; }

        public SnmpVariableCollection Get(DeviceAddress device, String oid, int timeout)
        {
            EapLog.GalneVexLog.DebugFormat("  {0}.Get({1},{2},{3})", this, device.HostAddress, oid, timeout);

            GetPdu pdu = new GetPdu { RequestID = RequestID };
            // A Get varbind carries only the OID with a null value, which the agent's reply
            // replaces.
            pdu.Variables.Add(new SnmpNullVariable(oid));
            return GetSnmpVariableCollection(device, pdu, timeout);
        }

        public SnmpVariableCollection Get(DeviceAddress device, String[] oids, int timeout)
        {
            EapLog.GalneVexLog.DebugFormat("  {0}.Get({1},{2} oids,{3})", this, device.HostAddress, oids.Length, timeout);

            GetPdu pdu = new GetPdu { RequestID = RequestID };
            // All OIDs go into one PDU under one request ID and are fetched in a single round
            // trip, and an empty array sends a PDU with no variables.
            foreach (string oid in oids)
            {
                EapLog.GalneVexLog.DebugFormat("    {0}.Get({1})", this, oid);
                pdu.Variables.Add(new SnmpNullVariable(oid));
            }
            return GetSnmpVariableCollection(device, pdu, timeout);
        }

        public SnmpVariableCollection GetNext(DeviceAddress device, String oid, Int32 timeout)
        {
            EapLog.GalneVexLog.DebugFormat("  {0}.GetNext({1},{2},{3})", this, device.HostAddress, oid, timeout);

            GetNextPdu pdu = new GetNextPdu { RequestID = RequestID };
            pdu.Variables.Add(new SnmpNullVariable(oid));
            return GetSnmpVariableCollection(device, pdu, timeout);
        }

        public SnmpVariableCollection Set(DeviceAddress device, SnmpVariableCollection variables, Int32 timeout)
        {
            EapLog.GalneVexLog.DebugFormat("  {0}.Set({1},{2} oids,{3})", this, device.HostAddress, variables.Count, timeout);

            SetPdu pdu = new SetPdu { RequestID = this.RequestID, Variables = variables };
            return GetSnmpVariableCollection(device, pdu, timeout);
        }

        /// <summary>
        /// Walks the subtree under oid by repeated GetNext until a returned OID is no longer under
        /// oid (oid and a dot), or is endOfMibView, or a v1 GetNext answers noSuchName.
        /// </summary>
        public SnmpVariableCollection Walk(DeviceAddress device, String oid, Int32 timeout)
        {
            SnmpVariableCollection variableCollection = new SnmpVariableCollection();
            try
            {
                EapLog.GalneVexLog.Verbose("USB Snmp.Walk device address=" + device.HostAddress + " rootoid=" + oid + " timeout=" + timeout);
                // The walk starts with GetNext on the root itself. The loop then requires the root
                // plus a dot as a prefix, so for root 1.3.6.1.2.1.1 an answer of 1.3.6.1.2.1.10
                // ends the walk instead of being collected.
                SnmpVariableCollection vars = GetNext(device, oid, timeout);
                // A null response ends the walk with an exception.
                while (vars[0].ObjectIdentifier.StartsWith(oid + ".") && !(vars[0] is SnmpEndOfMibViewVariable))
                {
                    variableCollection.Add(vars[0]);
                    // Each request continues from the last OID returned, so variables are gathered
                    // in the order the agent's GetNext yields them.
                    vars = GetNext(device, vars[0].ObjectIdentifier, timeout);
                }
                return variableCollection;
            }
            catch (SnmpSettingException e) when (e.Message.StartsWith(SnmpErrorStatus.NoSuchName + " "))
            {
                // The filter above matches because ValidatePdu's message starts with the status
                // name followed by a space, and the variables gathered so far are returned as the
                // result.
                return variableCollection;
            }
            catch (Exception e)
            {
                // Any other failure, including one on the first request, is logged with the root
                // OID and rethrown unchanged, and the partial results are dropped.
                EapLog.GalneVexLog.Warn("USB Snmp.Walk exception with message=" + e.Message + " thrown for the device address=" + device.HostAddress + " rootoid=" + oid + " timeout=" + timeout);
                throw;
            }
        }

        /// <summary>
        /// Sends one encoded SNMP message as the body of an HTTP request to the /snmp path on the
        /// device's host address and returns the raw reply bytes for the caller to decode. Every
        /// WebException is logged and turned into one of the program's exception types.
        /// </summary>
        protected byte[] ExecuteSnmpRequest(DeviceAddress device, byte[] request, int timeout = SnmpTimeout.DefaultMillis, int retries = 2)
        {
            byte[] response = null;

            string url = string.Format("http://{0}/snmp", device.HostAddress);

            string eventMessage = null;
            EapWebClient client = null;

            try
            {

                // An empty user name and password are set and cached as basic credentials for this
                // URL.
                client = new EapWebClient(new NetworkCredential("", ""));
                client.CacheBasicCredentials(url, "", "");
                // The body is raw encoded SNMP bytes, hence the binary content type.
                client.Headers.Add("Content-Type", "application/octet-stream");
                client.EnableCompression = true;
                client.Timeout = 30;

                eventMessage = string.Format("    src=snmpusb url={0} ", url);

                response = client.UploadData(url, request, false);
                EapLog.GalneVexLog.Debug("{0} = {1} byte response", eventMessage, response.Length);
            }
            catch (WebException e)
            {


                string   message = string.Format("{0} httpstatus={1} message={2}", eventMessage, 0, e.Message);
                // A timeout is logged at info level rather than error and raised as
                // EapNetworkTimeoutException.
                if (e.Status == WebExceptionStatus.Timeout)
                {
                    string exceptionMessage = string.Format(message, e.Status);
                    EapLog.GalneVexLog.InfoFormat(exceptionMessage);
                    throw new EapNetworkTimeoutException(exceptionMessage);
                }
                else if (e.Status == WebExceptionStatus.ConnectFailure || e.Status == WebExceptionStatus.ReceiveFailure || e.Status == WebExceptionStatus.SendFailure || e.Status == WebExceptionStatus.PipelineFailure || e.Status == WebExceptionStatus.RequestCanceled || e.Status == WebExceptionStatus.ConnectionClosed || e.Status == WebExceptionStatus.KeepAliveFailure || e.Status == WebExceptionStatus.Pending || e.Status == WebExceptionStatus.UnknownError)
                {
                    // These connection-level statuses become EapNetworkException without the
                    // WebException as inner exception.
                    EapLog.GalneVexLog.ErrorFormat(message, e.Status);
                    throw new EapNetworkException(message);
                }
                else if (e.Status == WebExceptionStatus.ServerProtocolViolation)
                {
                    // A malformed HTTP reply keeps the WebException as the inner exception.
                    EapLog.GalneVexLog.ErrorFormat(message, e.Status);
                    throw new EapNetworkException(message, e);
                }
                else if (e.Status == WebExceptionStatus.ProtocolError)
                {
                    // A ProtocolError with no response or with some other status code is
                    // thrown as a network error.
                    HttpWebResponse webResponse = (HttpWebResponse)e.Response;
                    if (webResponse != null)
                    {
                        string errorMessage = string.Format(message, webResponse.StatusCode);
                        // A 403 goes to the subclass, and each override here throws
                        // unconditionally (SnmpReadAuthenticationException for v1 and v2c,
                        // EapInvalidSnmpV3CredentialsException for v3), so the generic network
                        // error further down is not reached for it.
                        if (webResponse.StatusCode == HttpStatusCode.Forbidden)
                        {
                            EapLog.GalneVexLog.Error(errorMessage);
                            ThrowAuthenticationFailureException(e);
                        }
                        else if (webResponse.StatusCode == HttpStatusCode.NotFound)
                        {
                            // A 404 is reported as a device timeout, with the WebException kept
                            // inside.
                            EapLog.GalneVexLog.Error(errorMessage);
                            throw new EapDeviceTimeoutException(errorMessage, e);
                        }
                        else if (webResponse.StatusCode == HttpStatusCode.InternalServerError)
                        {
                            EapLog.GalneVexLog.Error(errorMessage);
                            throw new EapNetworkException(errorMessage, e);
                        }
                    }
                    EapLog.GalneVexLog.ErrorFormat(message, e.Status);
                    throw new EapNetworkException(message, e);
                }
                else
                {
                    EapLog.GalneVexLog.ErrorFormat(message, e.Status);
                    throw new EapNetworkException(message, e);
                }
            }
            finally
            {
                // Disposes the web client after a successful upload and on every thrown path.
                client.Dispose();
            }
            return response;
        }

        /// <summary>
        /// Any error status other than the enum's default throws SnmpSettingException with text of
        /// the form status name, a space, then error at index and the index; Walk's catch filter
        /// depends on that text starting with the status name and a space.
        /// </summary>
        protected static void ValidatePdu(CommonPduBase pdu)
        {
            if (pdu.ErrorStatus != default(SnmpErrorStatus))
            {
                throw new SnmpSettingException(string.Format("{0} error at index {1}", pdu.ErrorStatus, pdu.ErrorIndex));
            }
        }

        /// <summary>
        /// Each version subclass wraps the PDU in its own message type, sends it with
        /// ExecuteSnmpRequest, then decodes and validates the reply.
        /// </summary>
        protected abstract SnmpVariableCollection GetSnmpVariableCollection(DeviceAddress device, CommonPduBase pdu, int timeout);
        /// <summary>
        /// Called only for HTTP 403, and implementations are expected to throw, since on return the
        /// generic network error follows.
        /// </summary>
        protected abstract void ThrowAuthenticationFailureException(Exception e);

        /// <summary>
        /// There is nothing to release here, because each request's web client is disposed inside
        /// ExecuteSnmpRequest.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
