using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using EapXmlRepository;
using log4net;

namespace GalneVex
{
    /// <summary>
    /// Xml Rest Manager.
    /// </summary>
    public class XmlRestManager : Manager
    {
        /// <summary>
        /// The device cache store.
        /// </summary>
        private readonly Cache2<string, string, XDocument> deviceCache;

        /// <summary>
        /// The client cache.
        /// </summary>
        private readonly Cache2<string, string, XmlRestSetting> clientCache;

        /// <summary>
        /// Initializes a new instance of the <see cref="XmlRestManager"/> class.
        /// </summary>
        public XmlRestManager()
        {
            deviceCache = new Cache2<string, string, XDocument>();
            clientCache = new Cache2<string, string, XmlRestSetting>();
        }

        /// <summary>
        /// Determines whether the specified object is enumerable.
        /// </summary>
        /// <param name="opaque">The opaque.</param>
        /// <returns>
        /// true if the specified object is enumerable; otherwise, false.
        /// </returns>
        public bool IsEnumerable(object opaque)
        {
            // Strings are excluded because a string is itself IEnumerable of char, and a scalar
            // string result must not be iterated.
            return opaque is IEnumerable && !(opaque is string);
        }

        /// <summary>
        /// Gets the XML REST URL.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="setting">The XML REST setting.</param>
        /// <returns>
        /// XML REST base URL.
        /// </returns>
        private static string GetXmlRestUrl(DeviceAddress device, XmlRestSetting setting)
        {
            var uriPath = setting.UriPath;
            var hostAddress = device.HostAddress;

            // Indexing the first character throws on an empty UriPath. Leading slashes are removed
            // because the formats below insert their own "/".
            if (uriPath[0] == '/')
                uriPath = uriPath.TrimStart('/');

            if (DeviceAddress.IsSmartDevice(device.HostAddress))
            {
                // For smart devices the request goes through the device's own resourcePath
                // endpoint. Any "usb…:7627" prefix is cut from the path first. For example,
                // "usbhost:7627/cfg" becomes "/cfg", which is then URL-encoded into the query.
                if (uriPath.Contains(":7627"))
                    uriPath = Regex.Replace(uriPath, "usb.*:7627", string.Empty);

                // Scheme and Port from the setting are not used on this path.
                return $"http://{hostAddress}/http?resourcePath=" + WebUtility.UrlEncode(uriPath);
            }

            if (device.AddressFamily == AddressFamily.InterNetworkV6)
            {
                hostAddress = $"[{hostAddress}]";
            }

            return $"{setting.Scheme}://{hostAddress}:{setting.Port}/{uriPath}";
        }

        /// <summary>
        /// Gets the local end point address.
        /// </summary>
        /// <returns>Local address for the client.</returns>
        private EndPoint GetLocalEndPoint()
        {
            try
            {
                var localEndPointIPAddresses = Dns.GetHostEntry(Dns.GetHostName());
                IPEndPoint localEndPoint = new IPEndPoint(IPAddress.Any, 0);

                // If no address qualifies, the last address tried is returned with port 0. An
                // empty address list returns IPAddress.Any.
                for (int i = 0; i < localEndPointIPAddresses.AddressList.Length; i++)
                {
                    localEndPoint = new IPEndPoint(localEndPointIPAddresses.AddressList[i], 0);
                    if (IsPublicIPv4(localEndPoint))
                    {
                        localEndPoint.Address = localEndPointIPAddresses.AddressList[i];
                        break;
                    }
                }
                return localEndPoint;
            }
            catch (Exception e)
            {
                throw new Exception("Not able to get the Local EndPoint Address - " + e.Message);
            }
        }

        /// <summary>
        /// Checks for the public IPv4 address.
        /// </summary>
        /// <param name="ep">The local end point address.</param>
        /// <returns>True if the address is a public IPv4 address otherwise false.</returns>
        private static bool IsPublicIPv4(IPEndPoint ep)
        {

            // Only the first octet is tested. Any IPv4 address not starting with 192 counts,
            // including other private ranges such as 10.x.x.x.
            if (ep.AddressFamily == AddressFamily.InterNetwork && ep.Address.GetAddressBytes()[0] != 192)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gets the probe match value for specified Xml Url.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="setting">The XML REST setting.</param>
        /// <returns>Probe match corresponding to specified Xml Url.</returns>
        public string GetProbeMatchValue(DeviceAddress device, XmlRestSetting setting)
        {
            var setGetValueGetTicket = GenerateGetXmlTicket(device, setting);
            // The socket is bound to this local address so that the reply comes back to the
            // interface that sent the probe.
            EndPoint localEndPoint = GetLocalEndPoint();
            // The probe sends the get ticket XML as ASCII. A setting without a GetTicketId yields
            // a null ticket, and ToString on it throws outside the try below.
            byte[] data = new ASCIIEncoding().GetBytes(setGetValueGetTicket.ToString());
            StringBuilder completeResponse = new StringBuilder();
            string probeMatchValue;

            try
            {
                IPEndPoint remoteEndPoint = new IPEndPoint(IPAddress.Parse(device.HostAddress), setting.Port);

                //Create Udp socket 
                using (var udpSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    //Binding to specified IP address
                    udpSocket.Bind(localEndPoint);

                    //Sending the Data packet
                    udpSocket.SendTo(data, remoteEndPoint);

                    //Accepting response at given port
                    for (int k = 0; k < 5; k++)
                    {
                        // Only the bytes received are decoded, so an empty datagram ends the loop.
                        byte[] response = new byte[50000];
                        EndPoint senderEndPoint = new IPEndPoint(IPAddress.Any, 0);
                        udpSocket.ReceiveTimeout = 10;
                        int received = udpSocket.ReceiveFrom(response, ref senderEndPoint);

                        //Getting the probe matched response
                        string responseString = Encoding.UTF8.GetString(response, 0, received);
                        if (string.IsNullOrEmpty(responseString))
                        {
                            break;
                        }
                        completeResponse.Append(responseString);
                    }
                }
            }
            catch (Exception e)
            {
                Log.ErrorFormat(
                    "XmlRestManager.GetProbeMatchValue - encountered an exception performing probe to address=" +
                    device.HostAddress + ". message=" + e.Message);
            }
            try
            {
                // Any parse or XPath failure gives null, so callers cannot tell "no reply" apart
                // from "value not found".
                XDocument responseXDocument = XDocument.Parse(EapXDocument.SanitizeXmlString(completeResponse.ToString()));
                probeMatchValue = GetXmlNodeValue(responseXDocument, setting.Xpath);
            }
            catch
            {
                probeMatchValue = null;
            }
            return probeMatchValue;
        }

        /// <summary>
        /// Gets the requested xml response from the specified url.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="setting">The XML REST setting.</param>
        /// <returns>
        /// XML REST response for the specified settings.
        /// </returns>
        private XDocument Get(DeviceAddress device, XmlRestSetting setting)
        {
            string method = "XmlRest.Get(" + device.HostAddress + ", " + setting.UriPath + ", " + setting.GetDelay + ")";
            Log.Debug(method);

            XDocument document = null;

            string xmlRestUrl = GetXmlRestUrl(device, setting);
            var startTime = DateTime.Now;
            string result = null;
            EapWebClient client = null;
            try
            {
                client = new EapWebClient(
                    new NetworkCredential(setting.DeviceCredentials.AdminUserName,
                        setting.DeviceCredentials.AdminPassword));
                client.CacheBasicCredentials(xmlRestUrl, setting.DeviceCredentials.AdminUserName,
                    setting.DeviceCredentials.AdminPassword);
                client.KeepAlive = setting.KeepAlive;

                // The GetDelay wait is applied both before and after the request, also when it
                // fails, so requests to the same device stay spaced apart.
                SleepHalftime(setting.GetDelay);

                // The timer is restarted so the time passed to the web exception handler covers
                // only the request, not the delay.
                startTime = DateTime.Now;

                foreach (var kvp in setting.Headers)
                {
                    client.Headers.Add(kvp.Key, kvp.Value);
                }

                if (setting.GetOperation == XmlRestOperationType.HttpGet)
                {
                    Log.DebugFormat(
                        "XmlRest.Get request (GET) ({0})", setting.UriPath);

                    result = client.DownloadString(xmlRestUrl, setting.DeviceCredentials.RequireValidTLSCertificate);
                }
                else if (setting.GetOperation == XmlRestOperationType.HttpPost)
                {
                    // With POST the read is itself a ticket, so a POST get needs a GetTicketId.
                    XDocument httpPostTicket = GenerateGetXmlTicket(device, setting);

                    Log.DebugFormat("XmlRest.Get request (POST) ({0}, {1}, {2})",
                        setting.UriPath, setting.GetTicketId, httpPostTicket);

                    result = client.UploadString(xmlRestUrl, httpPostTicket.ToString(),
                        setting.DeviceCredentials.RequireValidTLSCertificate);
                }
                else
                {
                    ThrowExceptionMessageWithLogging(
                        new XmlRestSettingException("Operation type " + setting.GetOperation +
                                                    " is not supported in Get()."));
                }

                if (result != null)
                {
                    document = XDocument.Parse(result);
                }
                Log.Debug("XmlRest.Get response (" + setting.UriPath + "," + (document != null ? document.ToString() : "NULL_DOCUMENT") + ")");
            }
            catch (XmlException)
            {
                // The reply is reparsed after stripping invalid characters. If it is still
                // malformed, this second Parse throws out of the method.
                if (string.IsNullOrEmpty(result))
                {
                    document = null;
                }
                else
                {
                    document = XDocument.Parse(EapXDocument.SanitizeXmlString(result));
                    Log.Debug(String.Concat("XmlRest.Get with Invalid characters. ran SanitizeXmlString response (", setting.UriPath, ",", document, " )"));
                }
            }
            catch (WebException we)
            {
                // Web failures are handed to the shared handler, and a null document is returned
                // unless that handler throws.
                WebExceptionHandler.Handle(device, this, method, startTime, we);
            }
            finally
            {
                client?.Dispose();
                SleepHalftime(setting.GetDelay);
            }
            return document;
        }

        /// <summary>
        /// Asserts the soap fault.
        /// </summary>
        /// <param name="result">The result.</param>
        private void AssertSoapFault(string result)
        {
            if (!String.IsNullOrEmpty(result))
            {
                try
                {
                    XDocument soapFaultDoc = XDocument.Parse(result);

                    // The "s" prefix resolves only if the reply declares it. Without it the XPath
                    // fails inside GetXmlIterator, gives null, and no fault is raised.
                    string reasonText = GetXmlNodeValue(soapFaultDoc, "//s:Fault/s:Reason/s:Text");
                    if (reasonText != null)
                    {
                        XElement faultNode = soapFaultDoc.XPathSelectElement("//s:Fault",
                            GetNamespaceManager(soapFaultDoc));

                        if (faultNode != null)
                        {
                            // This exception is not an XmlException, so it escapes the catch below
                            // and aborts the Set.
                            ThrowExceptionMessageWithLogging(
                                new XmlRestSettingException($"Soap fault: {reasonText} - {faultNode}"));
                        }
                    }
                }
                catch (XmlException e)
                {
                    // A reply that is not XML is treated as not a fault.
                    Log.ErrorFormat("Error parsing response - {0}", e.Message);
                }
            }
        }

        /// <summary>
        /// Sets the xml node value for the specified setting with Xml Document object.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="setting">The XML REST setting.</param>
        /// <param name="document">The XML document.</param>
        /// <returns>Http response for the setting update operation using XML REST.</returns>
        private XmlRestResponse Set(DeviceAddress device, XmlRestSetting setting, XDocument document)
        {
            Validate(document, new XmlRestSettingException("No set document generated"));
            return Set(device, setting, document.ToString());
        }

        /// <summary>
        /// Sets the xml node value for the specified setting with given XML string.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="setting">The XML REST setting.</param>
        /// <param name="document">The XML document.</param>
        /// <returns>Http response for the setting update operation using XML REST.</returns>
        private XmlRestResponse Set(DeviceAddress device, XmlRestSetting setting, string document)
        {
            this.Validate(device, new XmlRestSettingException("Device address not specified"));
            this.ValidateXmlRestSetParameters(device, setting);
            this.Validate(document, new XmlRestSettingException("No set document generated"));

            string result = null;
            string method = "XmlRest.Set(" + device.HostAddress + "," + setting.Id + ")";
            Log.Debug(method);

            string xmlRestUrl = GetXmlRestUrl(device, setting);
            var startTime = DateTime.Now;
            XmlRestResponse response = null;
            EapWebClient client = null;
            try
            {
                client = new EapWebClient(
                    new NetworkCredential(setting.DeviceCredentials.AdminUserName,
                        setting.DeviceCredentials.AdminPassword));
                client.CacheBasicCredentials(xmlRestUrl, setting.DeviceCredentials.AdminUserName,
                    setting.DeviceCredentials.AdminPassword);
                client.KeepAlive = setting.KeepAlive;

                startTime = DateTime.Now;

                foreach (var kvp in setting.Headers)
                {
                    client.Headers.Add(kvp.Key, kvp.Value);
                }

                string normalizedDocument = string.Empty;

                if (document != null)
                {
                    // Whitespace between tags is removed before sending. For example, "<a>\n
                    // <b/>\n</a>" becomes "<a><b/></a>". Whitespace inside text content is kept.
                    normalizedDocument = NormalizeXml(document);
                }

                if (setting.SetOperation == XmlRestOperationType.HttpPut)
                {
                    Log.DebugFormat("XmlRest.Set request (PUT) ({0}, {1}",
                        setting.UriPath, setting.ObfuscateTicketValue(normalizedDocument));

                    result = client.UploadString(xmlRestUrl, "PUT", normalizedDocument,
                        setting.DeviceCredentials.RequireValidTLSCertificate);
                }
                else if (setting.SetOperation == XmlRestOperationType.HttpPost ||
                         setting.SetOperation == XmlRestOperationType.SpecialWsTransferPut)
                {
                    Log.DebugFormat("XmlRest.Set request (POST) ({0}, {1})",
                        setting.UriPath, setting.ObfuscateTicketValue(normalizedDocument));

                    result = client.UploadString(xmlRestUrl, "POST", normalizedDocument,
                        setting.DeviceCredentials.RequireValidTLSCertificate);
                }
                else if (setting.SetOperation == XmlRestOperationType.HttpDelete)
                {
                    result = client.UploadString(xmlRestUrl, "DELETE", normalizedDocument,
                        setting.DeviceCredentials.RequireValidTLSCertificate);
                }
                else
                {
                    ThrowExceptionMessageWithLogging(
                        new XmlRestSettingException("Operation type " + setting.SetOperation +
                                                    " is not supported in Set()."));
                }

                // The response is built before the fault check, but a fault throws, so callers
                // never receive a response that contains a fault.
                response = new XmlRestResponse(result, client);

                this.AssertSoapFault(result);

                Log.Debug("Returning response from " + xmlRestUrl + " to caller");
            }
            catch (WebException we)
            {
                WebExceptionHandler.Handle(device, this, method, startTime, we);
            }
            finally
            {
                client?.Dispose();
            }

            return response;
        }

        /// <summary>
        /// Normalize the specified XML data by removing the white spaces.
        /// </summary>
        /// <param name="xmlString">The XML data in string format.</param>
        /// <returns>The normalized XML string.</returns>
        private string NormalizeXml(string xmlString)
        {
            var regexNormalizeXml = new Regex(">\\s*<");
            // Whitespace-only text nodes between elements are dropped as well, so values made only
            // of whitespace are lost.
            return regexNormalizeXml.Replace(xmlString, "><");
        }

        /// <summary>
        /// Gets the setting value for specified device and setting.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="setting">The XML REST setting.</param>
        /// <returns>
        /// Setting value for the given device with respect to setting.
        /// </returns>
        public override string GetSettingValue(DeviceAddress device, Setting setting)
        {
            return GetSettingValue(device, (XmlRestSetting)setting);
        }

        /// <summary>
        /// Gets the name space manager for specified XDocument.
        /// </summary>
        /// <param name="document">The XML document.</param>
        /// <returns>Namespace manager for the given document.</returns>
        public XmlNamespaceManager GetNamespaceManager(XDocument document)
        {
            // A default namespace declaration ("xmlns=...") is registered with its URI as the
            // prefix, because XPath has no unprefixed default. Prefixed declarations keep their
            // own prefix.
            var namespaces = document.Descendants().Attributes()
                        .Where(a => a.IsNamespaceDeclaration)
                        .Select(a => new KeyValuePair<string, string>(
                            a.Name.Namespace == XNamespace.None ? a.Value : a.Name.LocalName, a.Value));

            var manager = new XmlNamespaceManager(new NameTable());
            foreach (var ns in namespaces)
            {
                manager.AddNamespace(ns.Key, ns.Value);
            }

            return manager;
        }

        /// <summary>
        /// Gets XML data iterator for specified xPath.
        /// </summary>
        /// <param name="document">The XML document.</param>
        /// <param name="xpath">The xPath.</param>
        /// <returns>XML data iterator for specified xPath.</returns>
        private object GetXmlIterator(XDocument document, string xpath)
        {
            Validate(document, new XmlRestSettingException("document was not specified"));
            Validate(xpath, new XmlRestSettingException("xpath was not specified"));

            var manager = GetNamespaceManager(document);

            object iterator = null;
            try
            {
                // XPathEvaluate returns a node sequence for location paths and a double, bool or
                // string for function results such as count().
                iterator = document.XPathEvaluate(xpath, manager);
            }
            catch (XPathException e)
            {
                // An invalid XPath or an unknown prefix is logged and treated the same as "not
                // found".
                Log.WarnFormat("  Failed to get iterator for xpath {0} - {1}", xpath, e.Message);
            }

            return iterator;
        }

        /// <summary>
        /// Gets XML data node value for specified xPath.
        /// </summary>
        /// <param name="document">The XML document.</param>
        /// <param name="xpath">The xPath.</param>
        /// <returns>XML node value for specified xPath.</returns>
        public string GetXmlNodeValue(XDocument document, string xpath)
        {
            object iterator = GetXmlIterator(document, xpath);
            string value = null;
            if (iterator != null)
            {
                if (this.IsEnumerable(iterator))
                {
                    List<string> valueList = new List<string>();
                    foreach (object obj in (IEnumerable)iterator)
                    {
                        if (obj is XElement)
                        {
                            XElement element = (XElement)obj;
                            if (element.HasElements)
                            {
                                Log.DebugFormat("  Element at {0} contains {1} element(s)", xpath, element.Descendants().Count());
                                // An element with children is returned as its markup, not as
                                // concatenated text.
                                valueList.Add(element.ToString());
                            }
                            else
                                valueList.Add(element.Value);
                        }
                        else if (obj is XAttribute)
                        {
                            valueList.Add(((XAttribute)obj).Value);
                        }
                        else if (obj is XDocument)
                        {
                            valueList.Add(((XDocument)obj).ToString());
                        }
                        else
                        {
                            Log.DebugFormat("  Xpath {0} does not refer to a document, element, attribute", xpath);
                        }
                    }

                    // Several matches are joined with '|'. For example, two elements "a" and "b"
                    // give "a|b". No match gives null, not an empty string.
                    if (valueList.Count > 0)
                        value = String.Join("|", valueList.ToArray());
                }
                else
                {
                    // Scalar XPath results are returned through ToString, so numbers use the
                    // current culture's format.
                    value = iterator.ToString();
                }
            }
            else
            {
                Log.WarnFormat("Element with xpath {0} not found in document", xpath);
            }

            return value;
        }

        /// <summary>
        /// Gets the setting value for the specified device and XML REST setting.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="setting">The XML REST setting.</param>
        /// <returns>Setting value of XML REST setting for the given device.</returns>
        public string GetSettingValue(DeviceAddress device, XmlRestSetting setting)
        {
            this.ValidateXmlRestGetParameters(device, setting);

            // Queued values shadow the device. After SetSettingValue and before WriteBackCache, a
            // read returns the pending value and makes no request.
            var clientCachedValue = clientCache.Find(device.HostAddress, setting.Id);
            if (clientCachedValue != null)
            {
                Log.DebugFormat("XmlRest.GetSettingValue({0},{1}) = {2} (client cache)",
                    device.HostAddress, setting.Id, setting.ObfuscateLogValue(clientCachedValue.Value));
                return clientCachedValue.Value;
            }

            string cacheType = "(device cache)";
            // The cache key includes the credentials, ticket and selectors. Two settings share a
            // fetched document only when all of those match.
            XDocument document = deviceCache.Find(device.HostAddress, GetDeviceCacheKey(setting));
            if (document == null)
            {
                document = Get(device, setting);
                cacheType = "(device)";
            }

            if (document == null)
            {
                Log.ErrorFormat("XmlRest.GetSettingValue: Failed to retrieve document from {0}", device.HostAddress);
                return null;
            }

            var value = GetXmlNodeValue(document, setting.Xpath);

            // The document is cached even when the XPath found nothing, so other settings on the
            // same resource reuse it without another request.
            deviceCache.Add(device.HostAddress, GetDeviceCacheKey(setting), document);

            Log.DebugFormat("XmlRest.GetSettingValue({0},{1}) = ({2}) {3}",
                device.HostAddress, setting.Id, setting.ObfuscateLogValue(value), cacheType);

            return value;
        }

        /// <summary>
        /// Gets the raw setting value as a string for specified device and XML REST setting.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="setting">The XML REST setting.</param>
        /// <returns>Raw setting value for XML REST setting and given device as string.</returns>
        public string GetRawData(DeviceAddress device, XmlRestSetting setting)
        {
            string rawResultString = null;
            string method = "XmlRest.Get(" + device.HostAddress + ", " + setting.UriPath + ", " + setting.GetDelay + ")";
            Log.Debug(method);

            var startTime = DateTime.Now;

            string xmlRestUrl = GetXmlRestUrl(device, setting);
            Uri uriResult;
            // Only absolute https URLs are fetched. Any other URL returns null without making a
            // request.
            bool isHttpsUrl = Uri.TryCreate(xmlRestUrl, UriKind.Absolute, out uriResult) && uriResult.Scheme == Uri.UriSchemeHttps;
            EapWebClient client = null;
            try
            {
                client = new EapWebClient(
                    new NetworkCredential(setting.DeviceCredentials.AdminUserName,
                        setting.DeviceCredentials.AdminPassword))
                { KeepAlive = setting.KeepAlive };
                client.CacheBasicCredentials(xmlRestUrl, setting.DeviceCredentials.AdminUserName,
                    setting.DeviceCredentials.AdminPassword);

                if (isHttpsUrl)
                {
                    rawResultString = client.DownloadString(xmlRestUrl, setting.DeviceCredentials.RequireValidTLSCertificate);
                }
            }
            catch (WebException we)
            {
                WebExceptionHandler.Handle(device, this, method, startTime, we);
            }
            finally
            {
                client?.Dispose();
            }

            return rawResultString;
        }

        /// <summary>
        /// Sets the raw data.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="xmlRestSetting">The XML REST setting.</param>
        /// <param name="ticket">The ticket.</param>
        /// <param name="setOperation">The set operation.</param>
        /// <returns></returns>
        /// <exception cref="XmlRestSettingException"></exception>
        public string SetRawData(DeviceAddress device, XmlRestSetting xmlRestSetting, string ticket, object setOperation)
        {
            string rawResultString = null;
            string method = "XmlRest.Get(" + device.HostAddress + ", " + xmlRestSetting.UriPath + ", " + xmlRestSetting.GetDelay + ")";
            Log.Debug(method);

            var startTime = DateTime.Now;

            // Only the names "HttpPut" and "HttpDelete" pick the method here. Any other value
            // falls back to the setting's SetOperation.
            string restOperation = setOperation.ToString();
            string xmlRestUrl = GetXmlRestUrl(device, xmlRestSetting);

            EapWebClient client = null;
            try
            {
                client = new EapWebClient(
                    new NetworkCredential(xmlRestSetting.DeviceCredentials.AdminUserName,
                        xmlRestSetting.DeviceCredentials.AdminPassword))
                { KeepAlive = xmlRestSetting.KeepAlive };
                client.CacheBasicCredentials(xmlRestUrl, xmlRestSetting.DeviceCredentials.AdminUserName,
                    xmlRestSetting.DeviceCredentials.AdminPassword);

                // The body is always sent as JSON, whatever the setting's headers say.
                client.Headers.Add("Content-Type", "application/json");

                switch (restOperation)
                {
                    case "HttpPut":

                        Log.DebugFormat("XmlRest.Set request (PUT) ({0}, {1}",
                            xmlRestSetting.UriPath, xmlRestSetting.ObfuscateTicketValue(ticket));

                        rawResultString = client.UploadString(xmlRestUrl, "PUT", ticket,
                            xmlRestSetting.DeviceCredentials.RequireValidTLSCertificate);
                        break;
                    case "HttpDelete":

                        Log.DebugFormat("XmlRest.Set request (PUT) ({0}, {1}",
                            xmlRestSetting.UriPath, xmlRestSetting.ObfuscateTicketValue(ticket));

                        rawResultString = client.UploadString(xmlRestUrl, "DELETE", ticket,
                            xmlRestSetting.DeviceCredentials.RequireValidTLSCertificate);
                        break;
                    default:
                        switch (xmlRestSetting.SetOperation)
                        {
                            case XmlRestOperationType.HttpPost:
                            case XmlRestOperationType.SpecialWsTransferPut:

                                Log.DebugFormat("XmlRest.Set request (POST) ({0}, {1})",
                                    xmlRestSetting.UriPath, xmlRestSetting.ObfuscateTicketValue(ticket));

                                rawResultString = client.UploadString(xmlRestUrl, "POST", ticket,
                                    xmlRestSetting.DeviceCredentials.RequireValidTLSCertificate);
                                break;
                            case XmlRestOperationType.HttpDelete:
                                rawResultString = client.UploadString(xmlRestUrl, "DELETE", ticket,
                                    xmlRestSetting.DeviceCredentials.RequireValidTLSCertificate);
                                break;
                            default:
                                this.ThrowExceptionMessageWithLogging(
                                    new XmlRestSettingException("Operation type " +
                                                                xmlRestSetting.SetOperation +
                                                                " is not supported in Set()."));
                                break;
                        }
                        break;
                }
            }
            catch (WebException we)
            {
                WebExceptionHandler.Handle(device, this, method, startTime, we);
            }
            finally
            {
                client?.Dispose();
            }

            return rawResultString;
        }

        /// <summary>
        /// Gets all XML REST element collection matching a specified setting.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="setting">The XML REST setting.</param>
        /// <returns>
        /// XML REST element collection for the setting.
        /// </returns>
        public IEnumerable<XElement> GetSettingCollection(DeviceAddress device, XmlRestSetting setting)
        {
            ValidateXmlRestGetParameters(device, setting);

            string cacheType = "(device cache)";
            XDocument document = deviceCache.Find(device.HostAddress, GetDeviceCacheKey(setting));
            if (document == null)
            {
                document = Get(device, setting);
                cacheType = "(device)";
            }

            if (document == null)
            {
                Log.ErrorFormat("XmlRest.GetSettingCollection: Failed to retrieve document from {0}",
                    device.HostAddress);
                return null;
            }

            object iterator = GetXmlIterator(document, setting.Xpath);

            IEnumerable<XElement> collection = null;
            if (IsEnumerable(iterator))
            {
                // Cast is lazy. A node that is not an element, such as an attribute or text,
                // throws InvalidCastException at the ToArray below.
                collection = ((IEnumerable)iterator).Cast<XElement>();
            }

            if (collection == null)
            {
                // A scalar XPath result or a failed XPath gives an empty collection, not null.
                // Null is returned only when the document could not be fetched.
                collection = new XElement[0];
            }

            var enumerable = collection as XElement[] ?? collection.ToArray();
            Log.DebugFormat("XmlRest.GetSettingCollection({0},{1}) = ({2} element(s)) {3}",
                device.HostAddress, setting.Id, enumerable.Count(), cacheType);

            deviceCache.Add(device.HostAddress, GetDeviceCacheKey(setting), document);
            return enumerable;
        }

        /// <summary>
        /// Sets the data using XML REST for the specified device and setting.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="setting">The XML REST setting.</param>
        public override void SetSettingValue(DeviceAddress device, Setting setting)
        {
            SetSettingValue(device, (XmlRestSetting)setting);
        }

        /// <summary>
        /// Sets the data using XML REST for the specified device and setting.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="setting">The XML REST setting.</param>
        public void SetSettingValue(DeviceAddress device, XmlRestSetting setting)
        {
            this.ValidateXmlRestSetParameters(device, setting);
            if (!setting.AlwaysSet)
            {
                // This read may come from the device, the device cache, or a value already queued.
                var currentValue = GetSettingValue(device, setting);

                Log.Debug(
                    "XmlRest.SetSettingValue: Requested value = {0}, current value = {1}",
                    setting.ObfuscateLogValue(setting.Value),
                    setting.ObfuscateLogValue(currentValue));

                // The comparison is exact and case-sensitive. A null current value, meaning
                // unreadable or missing, always queues the set.
                if (currentValue != null && currentValue.Equals(setting.Value))
                {
                    Log.DebugFormat("XmlRest.SetSettingValue ({0},{1}) = {2} (already set)",
                        device.HostAddress, setting.Id, setting.ObfuscateLogValue(setting.Value));
                    return;
                }
            }
            else
            {
                Log.DebugFormat("XmlRest.SetSettingValue ({0},{1}) = {2} (always set)",
                    device.HostAddress, setting.Id, setting.ObfuscateLogValue(setting.Value));
            }

            // The value is only queued here. Nothing reaches the device until WriteBackCache runs
            // for this host.
            clientCache.Add(device.HostAddress, setting.Id, setting);
            Log.DebugFormat("XmlRest.SetSettingValue ({0},{1}) = {2} (cached)",
                device.HostAddress, setting.Id, setting.ObfuscateLogValue(setting.Value));
        }

        /// <summary>
        /// Set XML node value to XML document, modifies given document.
        /// </summary>
        /// <param name="document">The XML document.</param>
        /// <param name="xpath">The xPath.</param>
        /// <param name="value">The value.</param>
        /// <returns>True if successfully set value in XML document for the specified xPath otherwise false.</returns>
        public bool SetXmlNodeValue(XDocument document, string xpath, string value)
        {
            object iterator = GetXmlIterator(document, xpath);

            // Scalar results, such as a function XPath, cannot be assigned to.
            if (!IsEnumerable(iterator))
            {
                Log.Error("XmlRest.SetXmlNodeValue: XPath did not evaluate to a node set");
                return false;
            }

            foreach (object obj in (IEnumerable)iterator)
            {
                if (obj is XElement)
                {
                    ((XElement)obj).Value = value;
                }
                else if (obj is XAttribute)
                {
                    ((XAttribute)obj).Value = value;
                }
                else
                {
                    Log.Error("XmlRest.SetXmlNodeValue: Node not found or is not an element or attribute!");
                    // Nodes earlier in the sequence have already been changed when this returns
                    // false, so the document may be partly updated.
                    return false;
                }
            }

            // An XPath that matches nothing still returns true, and nothing is changed.
            return true;
        }

        /// <summary>
        /// Clears the XML REST cache for specified device.
        /// </summary>
        /// <param name="device">The device.</param>
        public void ClearCache(DeviceAddress device)
        {
            deviceCache.Clear(device.HostAddress);
        }

        /// <summary>
        /// Clears the XML REST cache for specified all devices.
        /// </summary>
        public void ClearCache()
        {
            deviceCache.Clear();
        }

        /// <summary>
        /// Generates the get XML ticket for the specified device and XML REST setting.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="setting">The XML REST setting.</param>
        /// <returns>XML ticket to get setting value for the setting.</returns>
        public XDocument GenerateGetXmlTicket(DeviceAddress device, XmlRestSetting setting)
        {
            //no get ticket needed for httpget operation
            if (string.IsNullOrEmpty(setting.GetTicketId))
                return null;

            var ticketId = new TicketId(setting.GetTicketId);

            var createGetValueXmlProvider = new PackageDocumentCreator(ticketId.Package);
            if (ticketId.HasDocument)
                createGetValueXmlProvider.CreateDocument(ticketId.Document);
            else
                createGetValueXmlProvider.CreateDocument();

            var setDocumentValueHints = createGetValueXmlProvider.GetValueHints();
            Dictionary<string, string> valueHints = new Dictionary<string, string>();
            valueHints.Add("ToHeader", GetXmlRestUrl(device, setting));

            // Union of two dictionaries keeps distinct key/value pairs. A selector named
            // "ToHeader" with a different value makes ToDictionary throw.
            valueHints = valueHints.Union(setting.Selectors).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

            if (setting.AdditionalHintValues.Count() > 0)
            {
                foreach (var addlHints in setting.AdditionalHintValues)
                {
                    // Add throws when an additional hint repeats a selector name or "ToHeader".
                    valueHints.Add(addlHints.Key, addlHints.Value);
                }
            }

            if (valueHints.ContainsKey("SelectorGetValue"))
            {
                if (valueHints.ContainsKey("SelectorValue"))
                    valueHints["SelectorValue"] = valueHints["SelectorGetValue"];
                else
                    valueHints.Add("SelectorValue", valueHints["SelectorGetValue"]);
            }

            foreach (var setValueHint in setDocumentValueHints)
            {
                if (valueHints.ContainsKey(setValueHint.Value.HintName))
                    setValueHint.Value.HintValue = valueHints[setValueHint.Value.HintName];
            }

            createGetValueXmlProvider.ResolveAndFinalize(setDocumentValueHints);

            return XDocument.Parse(createGetValueXmlProvider.CreatedDocumentString);
        }

        /// <summary>
        /// Generates the XML ticket to set a specified list of XML REST settings for given device.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="xmlRestSettings">The XML REST settings.</param>
        /// <returns>
        /// XML ticket to set a specified list of XML REST settings for given device.
        /// </returns>
        public XDocument GenerateSetXmlTicket(DeviceAddress device, List<XmlRestSetting> xmlRestSettings)
        {
            // An empty list has no template setting, so no ticket is built.
            if (xmlRestSettings.Count == 0)
                return null;

            // The first setting fixes the ticket package and document, the URL used for
            // "ToHeader", and the selectors for every setting in the list.
            XmlRestSetting templateSetting = xmlRestSettings.First();

            //no set ticket needed for HttpPut, HttpDelete operation
            if (string.IsNullOrEmpty(templateSetting.SetTicketId))
                return null;

            var ticketId = new TicketId(templateSetting.SetTicketId);
            var createSetValueXmlProvider = new PackageDocumentCreator(ticketId.Package);
            if (ticketId.HasDocument)
                createSetValueXmlProvider.CreateDocument(ticketId.Document);
            else
                createSetValueXmlProvider.CreateDocument();

            var setDocumentValueHints = createSetValueXmlProvider.GetValueHints();
            // Only settings whose ticket document matches the first setting's ticket document
            // contribute values. Each one is keyed by its ticket hint, or by its ConfigItemId when
            // the ticket names no hint. Two settings with the same key make ToDictionary throw.
            Dictionary<string, string> valueHints = xmlRestSettings
                .Where(setting =>
                {
                    TicketId setTicketId = new TicketId(setting.SetTicketId);
                    return string.Equals(ticketId.Document, setTicketId.Document);
                })
                .ToDictionary(setting =>
                {
                    TicketId setTicketId = new TicketId(setting.SetTicketId);
                    if (!setTicketId.HasHint)
                    {
                        setTicketId.Hint = setting.ConfigItemId;
                    }

                    return setTicketId.Hint;
                }, setting => setting.Value);

            // Add throws if a setting already used the hint name "ToHeader".
            valueHints.Add("ToHeader", GetXmlRestUrl(device, templateSetting));

            if (xmlRestSettings.First().Selectors.Count > 0)
            {
                // Selectors come from the first setting only. A selector name that matches a value
                // hint with a different value makes ToDictionary throw, because Union removes only
                // identical pairs.
                valueHints = valueHints.Union(xmlRestSettings.First().Selectors).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            }

            foreach (var xmlRestSetting in xmlRestSettings)
            {
                if (xmlRestSetting.AdditionalHintValues.Count() > 0)
                {
                    foreach (var addlHints in xmlRestSetting.AdditionalHintValues)
                    {
                        // Dictionary.Add throws on a hint name that is already present, whether it
                        // came from another setting or from the values above.
                        valueHints.Add(addlHints.Key, addlHints.Value);
                    }
                }
            }

            foreach (var setValueHint in setDocumentValueHints)
            {
                if (valueHints.ContainsKey(setValueHint.Value.HintName))
                {
                    if (setValueHint.Value.HintType.Equals("StringListType"))
                    {
                        // List-typed hints take a '|' separated value, the same separator
                        // GetXmlNodeValue uses to join multiple matches. For example, "a|b"
                        // becomes the list ["a","b"].
                        setValueHint.Value.HintValue = valueHints[setValueHint.Value.HintName].Split('|').ToList();
                    }
                    else
                    {
                        setValueHint.Value.HintValue = valueHints[setValueHint.Value.HintName];
                    }
                }
            }

            // Hints with no matching value are passed through unchanged and left for the document
            // creator to resolve.
            createSetValueXmlProvider.ResolveAndFinalize(setDocumentValueHints);

            return XDocument.Parse(createSetValueXmlProvider.CreatedDocumentString);
        }

        /// <summary>
        /// Gets the device cache key.
        /// </summary>
        /// <param name="setting">The XML REST setting.</param>
        /// <returns>Device cache key.</returns>
        public string GetDeviceCacheKey(XmlRestSetting setting)
        {
            // The key joins UriPath, user name and password with dots, then adds the get ticket's
            // package and document, then the selector values. For example, UriPath "dev/cfg", user
            // "u", password "p" and selector values "1" and "2" give "dev/cfg.u.p.1.2" when there
            // is no get ticket.
            var deviceCacheKey = $"{setting.UriPath}.{setting.DeviceCredentials.AdminUserName}.{setting.DeviceCredentials.AdminPassword}";
            if (setting.GetTicketId != null)
            {
                var getTicketId = new TicketId(setting.GetTicketId);
                deviceCacheKey = $"{deviceCacheKey}.{getTicketId.Package}.{getTicketId.Document}";
            }

            if (setting.Selectors.Count > 0)
            {
                // Only the selector values go into this key, not their names. Selectors with the
                // same values under different names map to the same cached document.
                deviceCacheKey = $"{deviceCacheKey}.{string.Join(".", setting.Selectors.Values.ToArray())}";
            }

            return deviceCacheKey;
        }

        /// <summary>
        /// Gets the setting document id.
        /// </summary>
        /// <param name="setting">The XML REST setting.</param>
        /// <returns>Document Id for the setting.</returns>
        public string GetSettingDocumentId(XmlRestSetting setting)
        {
            var returnvalue = setting.UriPath;
            if (setting.SetTicketId != null)
            {
                var setTicket = new TicketId(setting.SetTicketId);
                // For example, UriPath "dev/cfg" with a set ticket of package P and document D
                // gives "dev/cfg.P.D". A selector Id=3 makes that "dev/cfg.P.D:Id-3". Without a
                // set ticket the id is the UriPath alone, so all such settings on one path share a
                // request.
                returnvalue = $"{setting.UriPath}.{setTicket.Package}.{setTicket.Document}";
                if (setting.Selectors.Count > 0)
                {
                    returnvalue =
                        $"{returnvalue}:{string.Join(":", setting.Selectors.Select(kvp => $"{kvp.Key}-{kvp.Value}").ToArray())}";
                }
            }
            return returnvalue;
        }

        /// <summary>
        /// Write back the settings in cache to device.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <returns>Http Response of the writeback operation.</returns>
        public XmlRestResponse WriteBackCache(DeviceAddress device)
        {
            string host = device.HostAddress;

            Validate(host, new XmlRestSettingException("Invalid host passed to write back method"));

            var hostSettings = clientCache.Find(host);
            XmlRestResponse result = null;

            if (hostSettings == null)
            {
                // Nothing is queued for this host, so nothing is sent, nothing is verified, and
                // the caches are left as they are.
                return null;
            }

            Log.DebugFormat("XmlRest.WriteBackCache: Clearing client and device caches for {0}", host);

            // Clear the cache before setting values just in case
            clientCache.Clear(host);
            deviceCache.Clear(host);

            List<XmlRestSetting> settings = null;

            // Settings with the same document id go out in one request. That means the same
            // UriPath and, when a set ticket is present, the same ticket package, document and
            // selector pairs. Each group is committed on its own, and a failure in one group does
            // not stop the next.
            foreach (var hostSetting in hostSettings.Values.GroupBy(setting => GetSettingDocumentId(setting)))
            {
                try
                {
                    settings = hostSetting.ToList();
                    if (settings == null)
                    {
                        Log.ErrorFormat("XmlRest.WriteBackCache: XML REST settings not found for entry {0}", hostSetting.Key);
                        continue;
                    }

                    Log.DebugFormat("XmlRest.WriteBackCache: Update document for settings for {0}", hostSetting.Key);

                    XmlRestSetting firstSetting = settings.First();
                    var document = deviceCache.Find(host, GetDeviceCacheKey(firstSetting));

                    string rawXmlString = null;

                    //get document
                    if (settings.Where(setting => setting.SetTicketId == "Ledm.McoTicket").Count() > 0 || settings.Where(setting => setting.SetTicketId == "LicensePackage.Licenses").Count() > 0)
                    {
                        // With a "text/xml" header the body is sent as the raw string, without
                        // parsing or rewriting. Otherwise it is parsed, so the value must be
                        // well-formed XML or the group fails into HandleException.
                        if (settings.Where(setting => setting.Headers.ContainsValue("text/xml")).Count() > 0)
                        {
                            rawXmlString = settings.FirstOrDefault().Value;
                        }
                        else
                        {
                            document = XDocument.Parse(settings.FirstOrDefault().Value);
                        }
                    }
                    else if (document == null && firstSetting.SetOperation != XmlRestOperationType.HttpDelete)
                    {
                        // Only settings with a set ticket feed the ticket's hints. Settings
                        // without one are written afterwards by XPath into the generated document,
                        // or, in a group with no set ticket, into the device's own document.
                        var setTicketSettings = settings.Where(setting => setting.SetTicketId != null).ToList();
                        document = setTicketSettings.Count > 0 ? GenerateSetXmlTicket(device, setTicketSettings) : Get(device, firstSetting);
                    }
                    else if (firstSetting.SetOperation == XmlRestOperationType.HttpDelete)
                    {
                        // A delete sends an empty document as its body.
                        document = new XDocument();
                    }

                    //set non-ticket settings
                    var nonTicketSettings = settings.Where(setting => setting.SetTicketId == null).ToList();

                    Log.DebugFormat("XmlRest.WriteBackCache: Post document to {0}", hostSetting.Key);

                    if (rawXmlString == null)
                    {
                        // deviceDelay is refreshed only on this path. A raw-string group waits for
                        // whatever delay the previous group left behind.
                        this.deviceDelay = UpdateDocumentValues(document, nonTicketSettings);
                        result = Set(device, firstSetting, document);
                    }
                    else
                    {
                        result = Set(device, firstSetting, rawXmlString);
                    }

                    //remove the setting with xpath, to get the property value.
                    var setSetting = settings.SingleOrDefault(g => !string.IsNullOrWhiteSpace(g.SetResponseXPath));
                    if (setSetting != null && !string.IsNullOrWhiteSpace(setSetting.SetResponseXPath) && result != null)
                    {
                        XDocument resultDocument;
                        if (this.TryParseXDocument(result.Result, out resultDocument))
                        {
                            Log.DebugFormat("XmlRest.WriteBackCache: Extracting value from raw result using xpath {0}.", setSetting.SetResponseXPath);
                            string extractedValueString = GetXmlNodeValue(resultDocument, setSetting.SetResponseXPath);
                            // The response text is replaced by the value found at the XPath, so
                            // callers see the extracted value rather than the full reply.
                            result.UpdateResult(extractedValueString);
                        }
                        else
                        {
                            Log.DebugFormat("XmlRest.WriteBackCache: The set to the device was successful but extraction of value from response XML failed using xpath {0}.", setSetting.Xpath);
                        }
                    }

                    Log.DebugFormat("XmlRest.WriteBackCache: Waiting {0} seconds after commit...", deviceDelay);
                    // The delay is the largest SetDelay in the group, in seconds. It gives the
                    // device time to apply the change before the next request or the verify pass.
                    Thread.Sleep(GetMilliseconds(deviceDelay));
                }
                catch (Exception e)
                {
                    HandleException(settings, e);
                }

                //clear the entire device cache no matter what settings were committed after each commit
                deviceCache.Clear(host);
            }

            Log.Debug("XmlRest.WriteBackCache: Verifying settings");

            // Re-pull and verify all settings
            VerifySettings(device, hostSettings.Values.ToList());

            // Only the response of the last group that was sent is returned. It is null when that
            // group failed or returned nothing.
            return result;
        }

        /// <summary>
        /// Determines whether the specified string is XML document or not.
        /// </summary>
        /// <param name="result">The string to be validated.</param>
        /// <param name="resultDocument">The XML document.</param>
        /// <returns>True if the specified string is XML document otherwise false.</returns>
        private bool TryParseXDocument(string result, out XDocument resultDocument)
        {
            resultDocument = null;
            try
            {
                resultDocument = XDocument.Parse(result);
                return true;
            }
            catch (XmlException)
            {
                return false;
            }
        }

        /// <summary>
        /// Verifies the committed XML REST settings.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="xmlRestSettings">The XML REST settings.</param>
        private void VerifySettings(DeviceAddress device, List<XmlRestSetting> xmlRestSettings)
        {
            var convertXmlSettings = xmlRestSettings.ConvertAll(x => (Setting)x);
            var notSet = VerifySettings(device, convertXmlSettings);
            // Throws when any item read back does not match, listing the settings that were not
            // set.
            if (notSet.Count() > 0)
            {
                this.ThrowExceptionMessageWithLogging(new XmlRestSettingVerifyException("Verify Error: Failed to set " + notSet.Count + " requested items", notSet));
            }

            Log.DebugFormat("XmlRest.VerifySettings: Successfully committed {0} XML REST settings to {1}.", xmlRestSettings.Count, device.HostAddress);
        }

        /// <summary>
        /// Handling exception with respect to failed setting.
        /// </summary>
        /// <param name="xmlRestSettings">The XML REST settings.</param>
        /// <param name="e">The exception object.</param>
        private void HandleException(List<XmlRestSetting> xmlRestSettings, Exception e)
        {
            var convertXmlSettings = xmlRestSettings.ConvertAll(x => (Setting)x);
            HandleException(ref convertXmlSettings, e);
        }

        /// <summary>
        /// Updates document values for the specified list of settings in a XML document.
        /// </summary>
        /// <param name="document">The XML document.</param>
        /// <param name="xmlRestSettings">The XML REST settings.</param>
        /// <returns>Max Set delay value of the settings in seconds.</returns>
        private int UpdateDocumentValues(XDocument document, List<XmlRestSetting> xmlRestSettings)
        {
            int result = 0;
            foreach (XmlRestSetting setting in xmlRestSettings)
            {
                // The group waits for the longest delay any of its settings asks for. For example,
                // delays 2, 5 and 0 give 5.
                result = Math.Max(result, setting.SetDelay);
                if (!SetXmlNodeValue(document, setting.Xpath, setting.Value))
                {
                    Log.ErrorFormat("XmlRest.WriteBackCache: Failed to set {0}:{1} to {2}", setting.UriPath,
                        setting.Xpath, setting.ObfuscateLogValue(setting.Value));
                }
            }
            return result;
        }

        /// <summary>
        /// Validates the XML REST get parameters.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="setting">The XML REST setting.</param>
        /// <exception cref="XmlRestSettingException"></exception>
        public void ValidateXmlRestGetParameters(DeviceAddress device, XmlRestSetting setting)
        {
            this.Validate(device, new XmlRestSettingException("Device address not specified."));
            this.Validate(setting, new XmlRestSettingException("XmlRest setting not specified."));
            this.Validate(setting.Scheme, new XmlRestSettingException("XmlRest setting Scheme not specified."));
            this.Validate(setting.UriPath, new XmlRestSettingException("XmlRest setting UriPath not specified."));
            this.Validate(setting.Xpath, new XmlRestSettingException("XmlRest setting Xpath not specified."));
        }

        /// <summary>
        /// Validates the XML REST set parameters.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="setting">The XML REST setting.</param>
        /// <exception cref="XmlRestSettingException"></exception>
        public void ValidateXmlRestSetParameters(DeviceAddress device, XmlRestSetting setting)
        {
            this.ValidateXmlRestGetParameters(device, setting);
            // A set needs everything a get needs plus a value, because the XPath and UriPath are
            // also used to verify the write.
            this.Validate(setting.Value, new XmlRestSettingException("XmlRest setting Value not specified."));
        }
    }
}
