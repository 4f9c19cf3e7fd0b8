using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using GalneVex.Html;

namespace GalneVex
{
    /// <summary>
    /// Provides management functionality for web devices
    /// </summary>
    public class WebManager : Manager
    {
        /// <summary>
        /// cached copy of device settings
        /// </summary>
        private Cache2<string, string, WebHttpResponse> deviceCache;
    
        /// <summary>
        /// cached copy of write back settings
        /// </summary>
        private Cache2<string, string, WebSetting> clientCache;

        /// <summary>
        /// member variable used to store HTML document building logic
        /// </summary>
        private IHtmlDocumentBuilder itsHtmlDocumentBuilder;

        /// <summary>
        /// standard constructor
        /// </summary>
        public WebManager()
            : this(new Html.HtmlAgilityPackAdaptor.AgilityHtmlDocumentBuilder())
        {
        }

 
        private string cookieValue = String.Empty;
 

        /// <summary>
        /// constructor accepts document type to use
        /// when normalizing HTML for parsing
        /// </summary>
        /// <param name="htmlDocumentBuilder">specific html document builder type to use</param>
        public WebManager(IHtmlDocumentBuilder htmlDocumentBuilder)
        {
            deviceCache = new Cache2<string, string, WebHttpResponse>();
            clientCache = new Cache2<string, string, WebSetting>();
            this.itsHtmlDocumentBuilder = htmlDocumentBuilder;
        }

        /// <summary>
        /// attempt stupid cookieless session
        /// </summary>
        public string CookieValue
        {
            get { return cookieValue; }
            set { cookieValue = value; }
        }

        /// <summary>
        /// cookie container for re-using cookies across sessions
        /// </summary>
        public System.Net.CookieContainer Container { get; set; }

        /// <summary>
        /// Sets whether or not strict parsing is required of headers returned by Web Devices
        /// </summary>
        public static bool SetAllowUnsafeHeaderParsing()
        {
            //Get the assembly that contains the internal class
            System.Reflection.Assembly aNetAssembly = System.Reflection.Assembly.GetAssembly( typeof( System.Net.Configuration.SettingsSection ) );
            if ( aNetAssembly != null )
            {
                //Use the assembly in order to get the internal type for the internal class
				Type aSettingsSectionType = aNetAssembly.GetType( "System.Net.Configuration.SettingsSectionInternal" );
                // Reflection reaches the runtime's internal settings type by name; if that type,
                // its static Section property or the private field is absent, each null check
                // falls through and the method returns false instead of throwing.
                if ( aSettingsSectionType != null )
                {
                    //Use the internal static property to get an instance of the internal settings class.
                    //If the static instance isn't created already invoking the property will create it for us.
                    object anInstance = aSettingsSectionType.InvokeMember( "Section",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.GetProperty | System.Reflection.BindingFlags.NonPublic, null, null, new object[] { }, System.Globalization.CultureInfo.InvariantCulture );
                    // Reading the static Section property through InvokeMember creates the shared
                    // internal settings instance when it does not exist yet, so the field write
                    // below lands on the instance the runtime uses.
                    if ( anInstance != null )
                    {
                        //Locate the private field that contains the strict header parsing flag.
                        System.Reflection.FieldInfo aUseUnsafeHeaderParsingField = aSettingsSectionType.GetField( "useUnsafeHeaderParsing", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance );
                        if ( aUseUnsafeHeaderParsingField != null )
                        {
                            // Writing the private field changes header parsing for every request
                            // in the AppDomain, not only this manager's, and the change persists
                            // after the method returns.
                            aUseUnsafeHeaderParsingField.SetValue( anInstance, true );
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// returns the correct web url for the setting on the specified device
        /// </summary>
        private string GetHttpGetUrl(DeviceAddress device, WebSetting setting)
        {
            string ipAddress = device.HostAddress;

            if (device.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            {
                ipAddress = string.Format("[{0}]", ipAddress);
            }
            string uri = String.Format("{0}://{1}:{2}{3}", setting.Scheme, ipAddress, setting.Port, setting.Url);
            return uri;
        }

        /// <summary>
        /// returns the correct web post url for the form
        /// </summary>
        private string GetHttpPostUrl(string url, string action)
        {
            string uri = url;

            // if the action attribute isn't empty
            if (!string.IsNullOrEmpty(action))
            {
                // if the action attribute describes a full path
                if (action[0] == '/')
                {
                    Uri path = new Uri(url);
                    uri = uri.Remove(uri.IndexOf(path.LocalPath, StringComparison.Ordinal));
                    uri = string.Format("{0}{1}", uri, action);
                }
                else
                {
                    // otherwise remove everything after the last / and append the action directive
                    uri = uri.Remove(uri.LastIndexOf('/'));
                    uri = string.Format("{0}/{1}", uri, action);
                }
            }
            // An empty or null action posts back to the same URL the form was fetched from.
            return uri;
        }

        /// <summary>
        /// Used to verify that what we're trying to set actually exists in the device HTML
        /// </summary>
        /// <param name="device">device to be processed</param>
        /// <param name="setting">setting to be verified</param>
        private void VerifySet(DeviceAddress device, WebSetting setting)
        {
            // This reports whether the page came from the device or from the cache; VerifySet
            // validates either way and does not read the value.
            bool refreshCache;

            // attempt to retrieve field from document by its id
            WebHttpResponse deviceDocument = Get(device, setting, out refreshCache);
            IHtmlDocument document = deviceDocument == null ? null : deviceDocument.HtmlDocument;
            if (document == null)
            {
                // With no parsed document there is nothing to check against, so the set goes ahead
                // unverified instead of failing.
                return;
            }

            IHtmlElement element = document.GetElementById(setting.Field);
            if (element == null)
            {
                ThrowExceptionMessageWithLogging(new WebSettingException(string.Format("Element with id {0} not found at {1}", setting.Field, GetHttpGetUrl(device, setting))));
            }

            // if the element isn't a select, we'll continue with the set process
            if (!element.TagName.Equals("select", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // cast to a select element
            IHtmlSelectElement selectElement = element.AsSelectElement;

            if (selectElement.Options == null)
            {
                ThrowExceptionMessageWithLogging(new WebSettingIllegalOptionValueException(string.Format("Option value ({0}) is not valid for field {1}", setting.Value, selectElement.Name)));
            }

            string optionValue = null;

            // iterate through the select element's list of options 
            foreach (IHtmlElement optionElement in selectElement.Options)
            {
                optionValue = (string)optionElement.GetAttribute("value");
                // if we found the option we're trying to set, return
                // otherwise continue iteration until we find it
                if (string.Equals(optionValue, setting.Value))
                {
                    Log.DebugFormat("Web.VerifySet: Found option {0} in select element option list for {1}", optionValue, selectElement.Name);
                    return;
                }
            }

            Log.ErrorFormat("Web.VerifySet: Option value ({0}) is not valid for field {1}", setting.Value, selectElement.Name);
            ThrowExceptionWithLogging(new WebSettingIllegalOptionValueException(string.Format("Option value ({0}) is not valid for field {1}", setting.Value, selectElement.Name)));
        }

        /// <summary>
        /// return a unique key used to cache the device response 
        /// </summary>
        /// <param name="setting">setting for which to return key</param>
        public string GetDeviceCacheKey(WebSetting setting)
        {
            // The cache key includes the credentials, so the same page fetched under different
            // accounts is cached separately; the password therefore sits in the key string.
            return String.Format("{0}.{1}.{2}", setting.Url, setting.DeviceCredentials.AdminUserName, setting.DeviceCredentials.AdminPassword); 
        }

        /// <summary>
        /// Performs cached retrieval of a document from device via HTTP GET request
        /// </summary>
        /// <param name="device">device to be retreived</param>
        /// <param name="setting">setting to be retrieved</param>
        public WebHttpResponse Get(DeviceAddress device, WebSetting setting)
        {
            string url = GetHttpGetUrl(device, setting);

            // GET HTTP request also requires a WebClient
            var response = Get(device, url, setting.DeviceCredentials, setting.GetDelay, setting.KeepAlive, setting.AllowAutoRedirect, setting.Cookie);
            // Only a missing response counts as a failure here; a text/csv response has no parsed
            // document, and callers read its StringResult instead.
            if (response == null)
            {
                ThrowExceptionMessageWithLogging(new WebSettingException(string.Format("Failed to get valid document from {0}", url)));
            }

            Log.DebugFormat("Web.Get: Retreived document from {0} (device)", url);
            return response;
        }

        /// <summary>
        /// Performs cached retrieval of a document from device via HTTP GET request
        /// </summary>
        /// <param name="device">device to be retreived</param>
        /// <param name="setting">setting to be retrieved</param>
        /// <param name="cached"><c>true</c> if response was read from the cache, <c>false</c> otherwise.</param>
        public WebHttpResponse Get(DeviceAddress device, WebSetting setting, out bool cached)
        {
            // Cache lookup is two-level: the device host first, then the URL-and-credential key,
            // so clearing one host drops only that device's pages.
            cached = true;
            var cachedResponse = deviceCache.Find(device.HostAddress, this.GetDeviceCacheKey(setting));
            if (cachedResponse == null)
            {
                cachedResponse = this.Get(device, setting);

                // cache document on the base URL
                this.deviceCache.Add(device.HostAddress, this.GetDeviceCacheKey(setting), cachedResponse);

                cached = false;
            }

            return cachedResponse;
        }

        /// <summary>
        /// Retrieves a document from device via HTTP GET request
        /// </summary>
        /// <param name="device">device to be retreived</param>
        /// <param name="setting">setting to be retrieved</param>
        public object Get(DeviceAddress device, WebSettingChain setting)
        {
            // The URL is built only for the error message; the fetch itself happens inside
            // PostSetting, which runs the whole chain.
            string url = GetHttpGetUrl(device, setting);

            // Posting request/retrieved document from the device
            object response = PostSetting(device, setting);
            if (response == null)
            {
                ThrowExceptionMessageWithLogging(new WebSettingException(string.Format("Failed to get valid document from {0}", url)));
            }

            // Return retrieved document
            return response;
        }

        /// <summary>
        /// Retrieves a copy of the HTML document from a device setting
        /// </summary>
        /// <param name="device">device to retrieve</param>
        /// <param name="url">URL to retrieve</param>
        /// <param name="credentials">device credentials</param>
        /// <param name="delay">delay in seconds that we should wait before retreiving document</param>
        /// <param name="keepAlive">whether or not we should keep HTTP connection open</param>
        /// <param name="allowAutoRedirect">whether or not we should allow HTTP redirects</param>
        /// <param name="cookie">optional cookie to send with the request</param>
        /// <returns>HtmlDocument representing retrieved document</returns>
        public WebHttpResponse Get(DeviceAddress device, string url, NetLibDeviceCredentials credentials, int delay, 
            bool keepAlive, bool allowAutoRedirect = true, object cookie = null)
        {
            string ipAddress = device.HostAddress;
            string message = string.Format("Web.Get({0},{1},{2})", ipAddress, url, delay);
            Log.Debug(message);

            WebHttpResponse document = null;
            // Set before the try so that the exception handler has a timestamp even when client
            // construction fails.
            DateTime requestTime = DateTime.Now;

            EapWebClient webClient = null;
            try
            {
                webClient = new EapWebClient(new System.Net.NetworkCredential( credentials.AdminUserName, credentials.AdminPassword ));
                webClient.CacheBasicCredentials(url, credentials.AdminUserName, credentials.AdminPassword);
                webClient.AllowAutoRedirect = allowAutoRedirect;
                webClient.KeepAlive = keepAlive;

                // Set Unsafe Header Parsing true
                if (!SetAllowUnsafeHeaderParsing())
                {
                    Log.Error("Web.Get: Failed to enable unsafe header parsing");
                }

                // apply per-setting delay before we attempt get
                SleepHalftime(delay);

                // Retrieve document
                Log.DebugFormat("Web.Get: Send HTTP GET request ({0})", url);

                requestTime = DateTime.Now;

                // An explicit per-setting cookie takes priority over the session cookie captured
                // from an earlier response; with neither, no Cookie header is sent.
                if (!string.IsNullOrEmpty(this.CookieValue) && cookie == null)
                {
                    webClient.Headers.Add(System.Net.HttpRequestHeader.Cookie, this.CookieValue);
                }
                else if (cookie != null)
                {
                    webClient.Headers.Add(System.Net.HttpRequestHeader.Cookie, cookie.ToString());
                }

                // The first attempt allows one retry without cookies when the device rejects the
                // request.
                document = this.GetResponse(device, url, credentials, webClient, true);
            }
            catch (System.Net.WebException ex)
            {
                // Errors from header setup or client creation end up here; whether the handler
                // throws or returns decides if the caller sees null.
                WebExceptionHandler.Handle(device, this, ex.Message, requestTime, ex);
            }
            finally
            {
                // important to dispose of web client so sockets don't get held up
                if (webClient != null) webClient.Dispose();

                // apply per-setting post-delay after we attempt get
                SleepHalftime(delay);
            }
            return document;
        }

        /// <summary>
        /// Gets an HTML document from the specified URL, and caches the cookie header on success
        /// </summary>
        private WebHttpResponse GetResponse(DeviceAddress device, string url, NetLibDeviceCredentials credentials, EapWebClient client, bool retry)
        {
            WebHttpResponse document = null;
            try
            {
                // strict header parsing was set to true here, add switch for TLS cert validation - TFS: 14421388
                byte[] response = client.DownloadData(url, credentials.RequireValidTLSCertificate);
                string contentType = client.ResponseHeaders["Content-Type"];

                Log.DebugFormat("Web.Get: Received HTTP GET response from ({0})", url);

                // Only the first Set-Cookie seen is kept for later requests; a new value from the
                // device is ignored until CookieValue is cleared or reassigned. A response with no
                // Set-Cookie leaves it null, and the next response may fill it.
                if (string.IsNullOrEmpty(this.CookieValue))
                {
                    this.CookieValue = client.ResponseHeaders["Set-Cookie"];
                }

                document = new WebHttpResponse(
                        System.Text.Encoding.UTF8.GetString(response), contentType, this.itsHtmlDocumentBuilder);
                
                Log.DebugFormat("Web.Get: Returning document from {0} to caller", url);
            }
            catch (System.Net.WebException ex)
            {
                // The match is on the exception message text, so a localized or differently worded
                // 400 status does not trigger the retry. The non-short-circuit & still evaluates
                // both operands, but the result is the same as &&.
                if (ex.Message.Contains("Bad Request") & retry)
                {
                    // Clearing the header drops a stale session cookie. retry is false on the
                    // nested call, so there is at most one extra attempt.
                    client.Headers["Cookie"] = string.Empty;
                    document = this.GetResponse(device, url, credentials, client, false);
                }
                else
                {
                    WebExceptionHandler.Handle(device, this, ex.Message, DateTime.Now, ex);
                }
            }

            return document;
        }

        /// <summary>
        /// Sets a field within an HTML document from a device setting
        /// </summary>
        /// <param name="device">device to be processed</param>
        /// <param name="setting">setting to be processed</param>
        /// <param name="url"></param>
        /// <param name="formData"></param>
        /// <param name="keepAlive"></param>
        private Object Set(DeviceAddress device, WebSetting setting, string url, string formData, bool keepAlive)
        {
            string message = string.Format("Web.Set({0},{1})", url, setting.ObfuscateFormData(formData));
            Log.Debug(message);

            Object responseObject = null;
            DateTime requestTime = DateTime.Now;

            EapWebClient webClient = null;
            try
            {
                webClient = new EapWebClient(new System.Net.NetworkCredential( setting.DeviceCredentials.AdminUserName, setting.DeviceCredentials.AdminPassword ));
                webClient.CacheBasicCredentials(url, setting.DeviceCredentials.AdminUserName, setting.DeviceCredentials.AdminPassword);
                webClient.KeepAlive = keepAlive;

                // Set Unsafe Header Parsing true
                if (!SetAllowUnsafeHeaderParsing())
                {
                    Log.Error("Web.Get: Failed to enable unsafe header parsing");
                }

                // always include this header in the request
                webClient.Headers.Add("Content-Type", "application/x-www-form-urlencoded");

                // Send HTTP POST request
                Log.DebugFormat("Web.Set: Sending HTTP POST request ({0})", url);

                requestTime = DateTime.Now;
                
                var cookie = setting.Cookie;
                if (!string.IsNullOrEmpty(this.CookieValue) && cookie == null)
                {
                    webClient.Headers.Add(System.Net.HttpRequestHeader.Cookie, this.CookieValue);
                }
                else if (cookie != null)
                {
                    webClient.Headers.Add(System.Net.HttpRequestHeader.Cookie, cookie.ToString());
                }

                // strict header parsing was set to true here, add switch for TLS cert validation - TFS: 14421388
                byte[] response = webClient.UploadData(url, System.Text.Encoding.ASCII.GetBytes(formData), setting.DeviceCredentials.RequireValidTLSCertificate);
                string contentType = webClient.ResponseHeaders["Content-Type"];
                if (string.IsNullOrEmpty(this.CookieValue))
                {
                    this.CookieValue = webClient.ResponseHeaders["Set-Cookie"];
                }

                // return first
                if ((contentType != null && contentType.Contains("binary")) ||
                    response != null && response.Length == 0)
                {
                    return response;
                }

                responseObject = itsHtmlDocumentBuilder.GetHtmlDocument(response);
                Log.DebugFormat("Web.Set: Returning response from {0} to caller", url);
            }
            catch (System.Net.WebException ex)
            {
                WebExceptionHandler.Handle(device, this, message, requestTime, ex);
            }
            finally
            {
                // important to dispose of web client so sockets don't get held up
                if (webClient != null) webClient.Dispose();
            }
            // Null means the POST failed and the exception handler did not throw; PostSettings
            // treats null as a failed setting.
            return responseObject;
        }

        /// <summary>
        /// Sets a field within an HTML document from a device setting
        /// using the multipart/form-data content-type
        /// </summary>
        /// <param name="device">device to be processed</param>
        /// <param name="url">device URL for device retrieval</param>
        /// <param name="credentials">device credentials</param>
        /// <param name="formData">form data to be uploaded</param>
        /// <param name="boundary">interval bvetween form sections</param>
        /// <param name="keepAlive">whether or not HTTP session should wait for more requests</param>
        /// <param name="allowAutoRedirect">whether or not HTTP session should allow redirect to another URL</param>
        private object Set(DeviceAddress device, string url, NetLibDeviceCredentials credentials, byte[] formData, string boundary, bool keepAlive, bool allowAutoRedirect, object cookie = null)
        {
            // This logs the byte array's type name, not its contents, so uploaded file data does
            // not appear in the log.
            string message = string.Format("Web.Set({0},{1})", url, formData);
            Log.Debug(message);

            IHtmlDocument document = null;
            // The using block disposes the client even when the response is returned early from
            // inside the try.
            using(EapWebClient webClient = new EapWebClient(new System.Net.NetworkCredential( credentials.AdminUserName, credentials.AdminPassword )))
            { 
                DateTime requestTime = DateTime.Now;
                try
                {
                    webClient.AllowAutoRedirect = allowAutoRedirect;
                    webClient.CacheBasicCredentials(url, credentials.AdminUserName, credentials.AdminPassword);
                    webClient.KeepAlive = keepAlive;

                    // Set Unsafe Header Parsing true
                    if (!SetAllowUnsafeHeaderParsing())
                    {
                        Log.Error("Web.Set: Failed to enable unsafe header parsing");
                    }

                    // always include this header in the request
                    webClient.Headers.Add("Content-Type", "multipart/form-data; boundary=" + boundary);
                    webClient.Headers.Add("Cache-Control", "no-cache");

                    // Send HTTP POST request
                    Log.DebugFormat("Web.Set: Sending HTTP POST request ({0})", url);

                    requestTime = DateTime.Now;

                    if (!string.IsNullOrEmpty(this.CookieValue) && cookie == null)
                    {
                        webClient.Headers.Add(System.Net.HttpRequestHeader.Cookie, this.CookieValue);
                    }
                    else if (cookie != null)
                    {
                        webClient.Headers.Add(System.Net.HttpRequestHeader.Cookie, cookie.ToString());
                    }

                    // strict header parsing was set to true here, add switch for TLS cert validation - TFS: 14421388
                    byte[] response = webClient.UploadData(url, formData, credentials.RequireValidTLSCertificate);
                    string contentType = webClient.ResponseHeaders["Content-Type"];
                    // Unlike the url-encoded post, this always overwrites the session cookie, and
                    // a response without Set-Cookie clears it to null.
                    this.CookieValue = webClient.ResponseHeaders["Set-Cookie"];

                    // return first
                    if ((contentType != null && contentType.Contains("binary")) ||
                        response != null && response.Length == 0)
                    {
                        return response;
                    }
    
                    document = itsHtmlDocumentBuilder.GetHtmlDocument(response);
                    Log.DebugFormat("Web.Set: Returning response from {0} to caller", url);
                }
                catch (System.Net.WebException ex)
                {
                    WebExceptionHandler.Handle(device, this, message, requestTime, ex);
                }
            }
            return document;
        }

        private Object Post(DeviceAddress device, List<WebSetting> settings, IHtmlFormElement form)
        {
            Validate(settings, new EapNetworkException("Settings are null"));
            // Validate is given the first element, so an empty list fails inside First() with
            // InvalidOperationException before Validate's own message is used.
            Validate(settings.First(), new EapNetworkException("Settings list is empty"));

            // if we find a multipart setting in the list, we post the form using multipart
            if (settings.Find(delegate(WebSetting setting) { return setting.IsMultiPart; }) != null)
            {
                return PostMultiPart(device, settings, form);
            }
            else
            {
                // KeepAlive for the entire form is taken from the first setting only.
                return PostUrlEncoded(device, settings, form, settings.First().KeepAlive);
            }
        }

        private Object PostUrlEncoded(DeviceAddress device, List<WebSetting> settings, IHtmlFormElement form, bool keepAlive)
        {
            bool submitButtonFound = false;

            Validate(settings, new EapNetworkException("Settings list is null"));
            WebSetting aSetting = settings.First();

            // This validates the list a second time, after First() has already run, so an empty
            // list has thrown by now.
            Validate(settings, new EapNetworkException("Settings list is empty"));
            string nameOfElementToSubmitByButton = aSetting.Submit;

            string url = this.GetHttpGetUrl(device, aSetting);
            Log.DebugFormat("Attempting to compose POST for URL {0}", url);

            string formData = null;
            // The body is built from the current DOM values, which UpdateDocument has already
            // changed, so the post carries every field on the form, not only the changed ones.
            foreach (IHtmlElement element in form.Elements)
            {
                string name = (string)element.GetAttribute("name");
                if (name == null)
                {
                    name = (string)element.GetAttribute("id");
                    if (name == null)
                    {
                        continue;
                    }
                }

                // This fixes GoForm issue with extra "help=M00058" in post data
                if (name.ToLower() == "help")
                {
                    continue;
                }

                string type = (string)element.GetAttribute("type");
                // Elements without a type attribute, such as select and textarea, are skipped
                // here, so their values are not posted.
                if (type == null)
                {
                    continue;
                }

                string value = (string)element.GetAttribute("value");
                switch (type)
                {
                    // do not submit reset input controls
                    case "reset":
                        continue;

                    // do not submit unchecked checkboxes
                    case "checkbox":
                        if (!element.AsHtmlInputElement.Checked)
                        {
                            continue;
                        }
                        break;

                    // do not submit unselected radio buttons
                    case "radio":
                        if (!element.AsHtmlInputElement.Checked)
                        {
                            continue;
                        }
                        break;

                    // only submit the value of the matching submit button, as specified in the WebSetting
                    case "submit":
                        // With no submit name configured, the first submit button is sent; with a
                        // name, only the button whose name matches ordinally is sent. Either way
                        // at most one button value is posted.
                        if (submitButtonFound || nameOfElementToSubmitByButton != null && String.Compare(name, nameOfElementToSubmitByButton) != 0)
                        {
                            continue;
                        }
                        submitButtonFound = true;
                        break;
                }

                // Name and value are URL-encoded, so for example "a b" and "x&y" give a+b=x%26y. A
                // missing value attribute encodes to an empty value, as in name=.
                formData = formData == null
                    ? string.Format("{0}={1}", System.Web.HttpUtility.UrlEncode(name), System.Web.HttpUtility.UrlEncode(value))
                    : string.Format("{0}&{1}={2}", formData, System.Web.HttpUtility.UrlEncode(name), System.Web.HttpUtility.UrlEncode(value));
            }

            string uri = this.GetHttpPostUrl(url, form.Action);

            Log.DebugFormat("Web.Post: Posting form data for form {0} to URL {1}", form.Name, uri);
            Log.DebugFormat("    Form data: {0}", aSetting.ObfuscateFormData(formData));

            return this.Set(device, aSetting, uri, formData, keepAlive);
        }

        private Object PostMultiPart(DeviceAddress device, List<WebSetting> settings, IHtmlFormElement form)
        {
            bool submitButtonFound = false;

            string type = null;
            string name = null;
            string value = null;

            byte[] formData = null;

            WebSetting aSetting = settings.First();
            string nameOfElementToSubmitByButton = aSetting.Submit;

            // The boundary is nine dashes plus 32 hex digits of a new GUID, which makes a clash
            // with the file content very unlikely.
            string boundary = String.Format("---------{0:N}", Guid.NewGuid());

            using (MemoryStream stream = new MemoryStream())
            {
                // Both writers share one stream. Each must be flushed before the other writes, or
                // buffered text would land after the binary bytes.
                StreamWriter textWriter = new StreamWriter(stream);
                BinaryWriter binaryWriter = new BinaryWriter(stream);

                // for MultiPart boundaries
                foreach (IHtmlElement element in form.Elements)
                {
                    name = (string)element.GetAttribute("name");
                    if (name == null)
                    {
                        name = (string)element.GetAttribute("id");
                        if (name == null)
                        {
                            continue;
                        }
                    }

                    type = (string)element.GetAttribute("type");
                    if (type == null)
                    {
                        continue;
                    }

                    value = (string)element.GetAttribute("value");
                    switch (type)
                    {
                        // do not submit reset input controls
                        case "reset":
                            continue;

                        // do not submit unchecked checkboxes
                        case "checkbox":
                            if (!element.AsHtmlInputElement.Checked)
                            {
                                continue;
                            }
                            break;

                        // do not submit unselected radio buttons
                        case "radio":
                            if (!element.AsHtmlInputElement.Checked)
                            {
                                continue;
                            }
                            break;

                        // only submit the value of the matching submit button, as specified in the WebSetting
                        case "submit":
                            if (submitButtonFound || nameOfElementToSubmitByButton != null && string.Compare(name, nameOfElementToSubmitByButton) != 0)
                            {
                                continue;
                            }
                            submitButtonFound = true;
                            break;
                    }

                    //now start to generate the post data
                    if (type == "file")
                    {
                        // if we found a matching setting for this HTML file element, we should use that
                        // to override what exists in the HTML file element
                        WebSettingStream aSettingStream = (WebSettingStream)settings.Find(delegate(WebSetting entry) { return String.Equals(entry.Field, name); });

                        textWriter.WriteLine("--{0}", boundary);

                        // The filename sent is always file.pfx, whatever the content.
                        textWriter.WriteLine("Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"", name, "file.pfx");
                        // A file field with no setting is posted empty, as a browser does.
                        textWriter.WriteLine("Content-Type: {0}", aSettingStream?.ContentType ?? "application/octet-stream");
                        textWriter.WriteLine(); //indicates the end of the header

                        textWriter.Flush();

                        binaryWriter.Write(aSettingStream?.Content ?? new byte[0]);
                        binaryWriter.Flush();

                        // The CRLF after the binary content ends the part, so the next boundary
                        // starts on its own line.
                        textWriter.WriteLine();
                    }
                    else
                    {
                        textWriter.WriteLine("--{0}", boundary);

                        textWriter.WriteLine("Content-Disposition: form-data; name=\"{0}\"", name);
                        textWriter.WriteLine(); //indicates the end of the header
                        // A null value writes an empty line.
                        textWriter.WriteLine("{0}", value);
                    }
                }

                // indicates the end of a set of post data
                Log.DebugFormat("Web.Post: Posting form data for form {0}", form.Name);
                // The closing delimiter is the boundary followed by "--"; servers that do not see
                // it may treat the body as truncated.
                textWriter.WriteLine("--{0}--", boundary);
                textWriter.Flush();

                formData = stream.GetBuffer();
                // GetBuffer returns the whole internal capacity, so the array is cut down to the
                // bytes actually written.
                Array.Resize<byte>(ref formData, (int)stream.Length);
            }

            string url = this.GetHttpGetUrl(device, aSetting);
            string uri = this.GetHttpPostUrl(url, form.Action);
            return this.Set(device, uri, aSetting.DeviceCredentials, formData, boundary, aSetting.KeepAlive, aSetting.AllowAutoRedirect, aSetting.Cookie);
        }

        private Object PostMultiPart(DeviceAddress device, WebSettingMultiPartFileUpload setting)
        {
            byte[] formData = null;
            string boundary = String.Format("---------{0:N}", Guid.NewGuid());

            using (MemoryStream stream = new MemoryStream())
            {
                StreamWriter textWriter = new StreamWriter(stream);
                BinaryWriter binaryWriter = new BinaryWriter(stream);

                textWriter.WriteLine("--{0}", boundary);

                textWriter.WriteLine("Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"", setting.Name, setting.FileName);
                textWriter.WriteLine("Content-Type: {0}", setting.ContentType);
                textWriter.WriteLine(); //indicates the end of the header
                textWriter.Flush();

                // File content is held as a string and sent as UTF-8 bytes, so binary data has to
                // be carried in text form.
                binaryWriter.Write(System.Text.Encoding.UTF8.GetBytes(setting.Content));
                binaryWriter.Flush();

                textWriter.WriteLine();
                textWriter.WriteLine("--{0}--", boundary);
                textWriter.Flush();

                formData = stream.GetBuffer();
                Array.Resize<byte>(ref formData, (int)stream.Length);
            }

            // This posts to setting.Url exactly as given, with no scheme, host or port added.
            string url = setting.Url;
            return this.Set(device, url, setting.DeviceCredentials, formData, boundary, setting.KeepAlive, setting.AllowAutoRedirect, setting.Cookie);
        }

        /// <summary>
        /// Represents the concrete implementation for retrieving a setting from a device
        /// </summary>
        /// <param name="device">device to be processed</param>
        /// <param name="setting">settiong to be processed</param>
        /// <returns>value of setting on device</returns>
        public override string GetSettingValue(DeviceAddress device, Setting setting)
        {
            return GetSettingValue(device, (WebSetting)setting);
        }

        /// <summary>
        /// Represents the concrete implementation for setting a setting on a device
        /// </summary>
        /// <param name="device">device to be processed</param>
        /// <param name="setting">setting to be processed</param>
        public override void SetSettingValue(DeviceAddress device, Setting setting)
        {
            SetSettingValue(device, (WebSetting)setting);
        }

        /// <summary>
        /// Returns a value for a web document found element by its ID
        /// </summary>
        /// <param name="device">device to be processed</param>
        /// <param name="setting">setting to be processed</param>
        /// <returns>value of setting</returns>
        public string GetSettingValue(DeviceAddress device, WebSetting setting)
        {
            // setting validation
            ValidateWebGetParameters(device, setting);

            // Attempt to cached value first. We should always have a cached value
            // if the setting has been set since we deal with WebSettings specifically
            WebSetting cachedSetting = this.clientCache.Find(device.HostAddress, setting.Id);
            if (cachedSetting != null)
            {
                // Client-cache hits return the pending value, not the device's, so a read after a
                // set but before write-back shows what will be written.
                Log.DebugFormat("Web.GetSettingValue: ({0},{1}) = ({2}) (client cache)", device.HostAddress, setting.Id, setting.ObfuscateLogValue(cachedSetting.Value));
                return cachedSetting.Value;
            }

            // Retrieve document from cache/device and refresh cache
            bool refreshCache = false;
            WebHttpResponse deviceDocument = this.Get(device, setting, out refreshCache);
            // A failed fetch throws inside Get, so deviceDocument is never null here.
            IHtmlDocument document = deviceDocument.HtmlDocument;
            
            string value = null;

            if (document == null)
            {
                // Current enhancement initially intended for GoAhead, however it can be
                // used for all response types. TFS - 14967525
                return deviceDocument.StringResult;
            }

            if (setting.ReturnSelectOptionsList)
            {
                // Select element list of option ids
                value = document.GetSelectOptionListByTag(setting.Field);
            }
            else
            {
                // find specified element in the page using ID and retrieve "value" attribute
                value = document.GetValueByTag(setting.Field, setting.IsTagFormField);
            }

            if (String.IsNullOrEmpty(value))
            {
                Log.DebugFormat("Web.GetSettingValue: Value attribute not found for {0}", setting.Id);
                // A missing or empty value is reported as an empty string, never null, so callers
                // can use Equals on it directly.
                value = String.Empty;
            }

            Log.DebugFormat("Web.GetSettingValue ({0},{1}) = ({2}) ({3})", device.HostAddress, setting.Id, setting.ObfuscateLogValue(value), (refreshCache ? "cache" : "device"));
            return value;
        }

        /// <summary>
        /// Returns a value for a specified web setting
        /// </summary>
        /// <param name="device">device to be processed</param>
        /// <param name="setting">setting to be processed</param>
        /// <returns>value of setting</returns>
        /// <remarks>this routine will attempt to retrieve a configuration setting from the device
        /// and return the results to the caller.  It is worth noting that because we don't cache
        /// results returned from this method, in many cases supplying a get setting from the device
        /// is unnecessary, hence DRY.  It is best to define additional settings or the configuration
        /// item for the setting you wish to obtain.</remarks>
        public string GetSettingValue(DeviceAddress device, WebSettingChain setting)
        {
            // setting validation
            ValidateWebGetParameters(device, setting);

            // Retrieve document from cache/device
            var response = this.Get(device, setting);
            
            // Respnose can also be deserialized - as in case of device certificates with AES Key
            // Check for Response Type and process accordingly
            var document = response as IHtmlDocument;
            string value = string.Empty;
            if (document == null)
            {
                // Response is encoded binary which needs to be sent to Device hence
                // encoding with Base64 and sending to Device
                value = Convert.ToBase64String(response as byte[]);
            }
            else
            {
                // find specified element in the page using ID and retrieve "value" attribute
                value = document.GetValueByTag(setting.Field, setting.IsTagFormField);
                if (String.IsNullOrEmpty(value))
                {
                    Log.DebugFormat("Web.GetSettingValue: Value attribute not found for {0}", setting.Id);
                }
            }
            Log.DebugFormat("Web.GetSettingValue ({0},{1}) = ({2}) (device)", device.HostAddress, setting.Id, value);
            return value;
        }

        /// <summary>
        /// Updates the HTML document embedded in the HtmlWebResponse
        /// </summary>
        /// <param name="document">document to be updated</param>
        /// <param name="setting">setting specifying document update parameters</param>
        /// <returns>whether or not the document was updated (if not returns <c>false</c>)</returns>
        public bool UpdateDocument(IHtmlDocument document, WebSetting setting)
        {
            // The document's Url is reset to the setting's Url, which may update a cached document
            // shared by other settings.
            document.Url = setting.Url;
            IHtmlElement element = document.GetElementById(setting.Field);
            if (element == null)
            {
                // only throw exceptions for non-ignored field types - fixed for EDGE FW 2.2.0 issue
                if (!setting.IgnoreMissingFields)
                {
                    // The thrown exception leaves the method, so the null element is never
                    // dereferenced on this path.
                    ThrowExceptionWithLogging(new WebSettingException(string.Format("Field {0} not found in document", setting.Field)));
                }
                else if (setting.IgnoreMissingFields)
                {
                    return false;
                }
            }
            // the SetValue execution below returns false if element does not exist (hidden elements)
            element.SetValue(setting.Value);
            return true;
        }

        /// <summary>
        /// Caches the setting in the clientCache that will be written back later on
        /// </summary>
        /// <param name="device">device</param>
        /// <param name="setting">setting to be processed</param>
        public void SetSettingValue(DeviceAddress device, WebSetting setting)
        {
            // setting validation
            ValidateWebSetParameters(device, setting);

            try
            {
                // Do not POST setting if:
                // 1) the getOnly property is set on the config item
                // 2) the setting is already set on the device
                if (!setting.AlwaysSet && string.Equals(GetSettingValue(device, setting), setting.Value))
                {
                    Log.DebugFormat("Web.SetSettingValue ({0}, {1}, {2}) (already set)", device.HostAddress, setting.Id, setting.ObfuscateLogValue(setting.Value));
                    return;
                }

                VerifySet(device, setting);
                // Setting the same Id again replaces the earlier queued entry; only the last value
                // per device and Id is written back.
                clientCache.Add(device.HostAddress, setting.Id, setting);
                Log.DebugFormat("Web.SetSettingValue ({0}, {1}, {2}) (cached)", device.HostAddress, setting.Id, setting.ObfuscateLogValue(setting.Value));
            }
            catch (Exception ex)
            {
                // Exceptions from the read, verification and caching steps are all logged and
                // swallowed when IgnoreSetExceptions is set.
                if (setting.IgnoreSetExceptions)
                {
                    Log.Error(ex.Message);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Represents a multi-step process to apply web settings
        /// </summary>
        /// <param name="device">device to be processed</param>
        /// <param name="setting">setting to be processed</param>
        public void SetSettingValue(DeviceAddress device, WebSettingChain setting)
        {
            // setting validation
            ValidateWebSetParameters(device, setting);

            // Do not POST setting if:
            // 1) the getOnly property is set on the config item
            // 2) the setting is already set on the device
            if (!setting.AlwaysSet && string.Equals(GetSettingValue(device, setting), setting.Value))
            {
                Log.DebugFormat("Web.SetSettingValue ({0}, {1}, {2}) (already set)", device.HostAddress, setting.Id, setting.Value);
                return;
            }

            clientCache.Add(device.HostAddress, setting.Id, setting);
            Log.DebugFormat("Web.SetSettingValue ({0}, {1}, {2}) (cached)", device.HostAddress, setting.Id, setting.Value);
        }

        /// <summary>
        /// Represents a multi-step process to apply multi-part file upload web settings
        /// </summary>
        /// <param name="device">device to be processed</param>
        /// <param name="setting">setting to be processed</param>
        public void SetSettingValue(DeviceAddress device, WebSettingMultiPartFileUpload setting)
        {
            // setting validation
            ValidateWebSetParameters(device, (WebSetting)setting);

            // Do not POST setting if:
            // 1) the getOnly property is set on the config item
            // 2) the setting is already set on the device
            if (!setting.AlwaysSet && string.Equals(GetSettingValue(device, (WebSetting)setting), setting.Value))
            {
                Log.DebugFormat("Web.SetSettingValue ({0}, {1}, {2}) (already set)", device.HostAddress, setting.Id, setting.Value);
                return;
            }

            clientCache.Add(device.HostAddress, setting.Id, setting);
            Log.DebugFormat("Web.SetSettingValue ({0}, {1}, {2}) (cached)", device.HostAddress, setting.Id, setting.Value);
        }

        /// <summary>
        /// Clears the web device cache for the specified device
        /// </summary>
        /// <param name="device">device whose cache requires clearing</param>
        public void ClearCache(DeviceAddress device)
        {
            deviceCache.Clear(device.HostAddress);
        }

        /// <summary>
        /// Clears the entire web device cache
        /// </summary>
        public void ClearCache()
        {
            deviceCache.Clear();
        }

        /// <summary>
        /// chain handler for cached setting pairs
        /// </summary>
        /// <param name="device"></param>
        public string WriteBackCache(DeviceAddress device)
        {
            string hostAddress = device.HostAddress;
            string value = null;

            Validate(hostAddress, new WebSettingException("Invalid host passed to write back method"));

            // return if no key
            Dictionary<string, WebSetting> settingValue = clientCache.Find(hostAddress);
            if (settingValue == null)
            {
                return null;
            }

            // commit standard settings
            List<WebSetting> settingsList = settingValue.Where(
                kvp =>
                    !(kvp.Value is WebSettingChain) &&
                    !(kvp.Value is WebSettingMultiPartFileUpload))
                            .Select(kvp => kvp.Value).ToList();

            Log.DebugFormat("Web.WriteBackCache: Clearing client and device caches for {0}", hostAddress);

            // A write back error may cause the device configuration to change.  When this happens
            // we don't want to use device cache values as the configuration may have changed since
            // writeback.  This fixes the additional inconsistent get exceptions we were seeing 
            // causing device out-of-sync on subsequent file loads and test suite runs.
            clientCache.Clear(hostAddress);
            deviceCache.Clear(hostAddress);

            if (settingsList.Count > 0)
            {
                this.PostSettings(device, settingsList);
                // This count covers every kind of queued setting, not only the standard ones
                // posted here.
                Log.DebugFormat("Web.WriteBackCache: Successfully committed {0} cached settings on {1}", settingValue.Count, hostAddress);
            }

            // next commit setting chains
            List<WebSettingChain> settingsChainsList = settingValue.Where(kvp => kvp.Value is WebSettingChain).Select(kvp => (WebSettingChain)kvp.Value).ToList();
            if (settingsChainsList.Count > 0)
            {
                object response = this.PostSettings(device, settingsChainsList);
                    
                var document = response as IHtmlDocument;

                if (document != null)
                {
                    // A later group overwrites value only when it produces one; the string
                    // returned comes from the last group that did.
                    value = document.DocumentElement.InnerHtml;
                }

                // Retrieved encoded binary, convert to a string value
                if (string.IsNullOrEmpty(value))
                {
                    var certRespBytes = response as byte[];
                    if ((certRespBytes != null) && (certRespBytes.Length > 0))
                    {
                        // Binary responses become hyphen-separated hex pairs, such as 0A-FF-10.
                        value = BitConverter.ToString(certRespBytes);
                    }
                }
                Log.DebugFormat("Web.WriteBackCache: Successfully committed {0} cached settings on {1}", settingValue.Count, hostAddress);
            }

            // finally commit multipart settings
            List<WebSettingMultiPartFileUpload> settingsMultipartList = settingValue.Where(kvp => kvp.Value is WebSettingMultiPartFileUpload).Select(kvp => (WebSettingMultiPartFileUpload)kvp.Value).ToList();
            if (settingsMultipartList.Count > 0)
            {
                object response = this.PostSettings(device, settingsMultipartList);

                IHtmlDocument document = response as IHtmlDocument;

                if (document != null)
                {
                    value = document.DocumentElement.InnerHtml;
                }

                // Retrieved encoded binary, convert to a string value
                if (string.IsNullOrEmpty(value))
                {
                    byte[] certRespBytes = response as byte[];
                    if ((certRespBytes != null) && (certRespBytes.Length > 0))
                    {
                        value = BitConverter.ToString(certRespBytes);
                    }
                }
                Log.DebugFormat("Web.WriteBackCache: Successfully committed {0} cached settings on {1}", settingValue.Count, hostAddress);
            }

            return value;
        }

        private object PostSettings(DeviceAddress device, List<WebSettingChain> webSettingsList)
        {
            Object webSettingResponse = null;
            List<Setting> failedSettings = new List<Setting>();

            foreach (WebSettingChain webSetting in webSettingsList)
            {
                // execute setting chain
                webSettingResponse = PostSetting(device, webSetting);
                if (webSettingResponse == null)
                {
                    // A chain counts as failed only when it returns null; a byte[] or a document
                    // counts as success without checking any field.
                    failedSettings.Add(webSetting);
                }
            }

            // perform verification here as well
            if (failedSettings.Count > 0)
            {
                WebSettingVerifyException ex = new WebSettingVerifyException(
                    string.Format("Verify Error: Failed to set {0} requested items", failedSettings.Count), 
                        failedSettings);
                
                ThrowExceptionMessageWithLogging(ex);
            }
            
            // let the caller know how many settings we processed
            Log.DebugFormat("Web.WriteBackCache: Successfully committed {0} cached settings on {1}", 
                webSettingsList.Count, device.HostAddress);

            return webSettingResponse;
        }

        /// <summary>
        /// posts a series of chained web settings
        /// </summary>
        /// <param name="device">device to be modified</param>
        /// <param name="webSetting">setting to be applied</param>
        private object PostSetting(DeviceAddress device, WebSettingChain webSetting)
        {
            int maxLocalDelay = 0;
            int failureCount = 0;
            object documentObject = null;
            IHtmlDocument document = null;

            // The chain starts from the page at the chain setting's own URL. Each form post then
            // returns the page that the next group works on.
            documentObject = Get(device, (WebSetting)webSetting).HtmlDocument;

            // process settings per form
            foreach (IGrouping<string, WebSetting> pageSettings in webSetting.SettingsChain)
            {
                // make a list of just the fields we've found
                List<string> fieldsFound = new List<string>();

                foreach (WebSetting aSetting in pageSettings)
                {
                    document = documentObject as IHtmlDocument;
                    if (document == null)
                    {
                        // if the unprocessed item is in processed page setting list
                        if (failureCount++ < webSetting.SettingsChain.Count())
                        {
                            ThrowExceptionWithLogging(new WebSettingException(
                                string.Format("Setting chain terminated with {0} unprocessed settings left in chain", failureCount)));
                        }

                        // return response object if the device hasn't returned a document as expected
                        return documentObject;
                    }

                    // if we were able to update the settings, add the field to list
                    if (UpdateDocument(document, aSetting))
                    {
                        fieldsFound.Add(aSetting.Field);
                    }

                    maxLocalDelay = Math.Max(maxLocalDelay, aSetting.GetDelay);
                }

                // attempt to find form via one of the fields (should be a hidden field)
                IHtmlFormElement form = document.GetFormByFieldName(fieldsFound.FirstOrDefault());
                if (form != null)
                {
                    documentObject = this.Post(device, pageSettings.ToList(), form);

                    // allow the device to rest after this set
                    System.Threading.Thread.Sleep(Manager.GetMilliseconds(maxLocalDelay));
                }
            }

            return documentObject;
        }

        /// <summary>
        /// customized cached setting write back method
        /// </summary>
        private object PostSettings(DeviceAddress device, List<WebSetting> webSettingsList)
        {
            object response = null;
            string deviceHost = device.HostAddress;

            // form to settings mapping
            var formHash = new Dictionary<IHtmlFormElement, List<WebSetting>>();
            List<Setting> failedSettings = new List<Setting>();

            // The logic here involves an initial pass through the settings list to
            // determine which settings require web forms to be posted and accomplishes this
            // by performing a get on the document (hopefully cached) and matching
            // form with setting matching field.  It then performs a maximal form post for
            // all fields on forms containing the setting.  We refresh the cache on
            // subsequent requests.

            // form element to web setting list mapping
            foreach (WebSetting webSetting in webSettingsList)
            {
                try
                {
                    bool cached;

                    // get document and obtain by field
                    IHtmlDocument document = Get(device, webSetting, out cached).HtmlDocument;
                    if (document == null)
                    {
                        continue;
                    }
                    // The result is ignored. A missing field that is allowed to be ignored just
                    // finds no form below and is logged.
                    UpdateDocument(document, webSetting);

                    // attempt to find form via one of the fields (should be a hidden field)
                    IHtmlFormElement form = document.GetFormByFieldName(webSetting.Field);

                    // if we found a form
                    if (form != null)
                    {
                        // Add a key if the form is not present in the hash
                        if (!formHash.ContainsKey(form))
                        {
                            formHash.Add(form, new List<WebSetting>());
                        }

                        // add the setting to the array for this form
                        formHash[form].Add(webSetting);
                    }
                    else
                    {
                        Log.ErrorFormat("Web.WriteBackCache: no form found for element {0} at {1} on {2}", 
                            webSetting.Field, webSetting.Url, deviceHost);
                    }

                    // add the current setting ddelay to the per-device accumulator
                    deviceDelay = Math.Max(deviceDelay, webSetting.SetDelay);
                }
                catch (EapNetworkTimeoutException)
                {
                    // A timeout stops the whole write-back at once instead of being counted as one
                    // setting's failure.
                    throw;
                }
                catch (Exception ex)
                {
                    webSetting.Status = new EapNetworkException(ex.Message, ex);
                    failedSettings.Add(webSetting);
                }
            }

            // process each of the forms in our form to setting dictionary
            foreach (KeyValuePair<IHtmlFormElement, List<WebSetting>> formSettingPair in formHash)
            {
                List<Setting> perFormFailedSettings = formSettingPair.Value.ConvertAll<Setting>(delegate(WebSetting setting) { return setting; });

                try
                {
                    // post entire form -- this is required to avoid certain PHP
                    // form idioms in settings like GoAhead
                    response = this.Post(device, formSettingPair.Value, formSettingPair.Key);
                    
                    // after we issue one setting on a device wait for the maximum
                    // delay (cached from the outer loop)
                    if (deviceDelay > 0)
                    {
                        System.Threading.Thread.Sleep(Manager.GetMilliseconds(deviceDelay));
                    }
                }
                catch (Exception ex)
                {
                    // Only the exact timeout type is treated this way, not subclasses. Every
                    // setting in the list, not just this form's, is reported failed. The count in
                    // the message is that of earlier failures only.
                    if (ex.GetType() == typeof(EapNetworkTimeoutException))
                    {
                        perFormFailedSettings = webSettingsList.ConvertAll<Setting>(delegate(WebSetting setting) { return setting; });
                        ThrowExceptionMessageWithLogging(new WebSettingVerifyException(
                            string.Format("Verify Error Timeout: Failed to set {0} requested items", failedSettings.Count), 
                                perFormFailedSettings));
                    }
                    
                    HandleException(ref perFormFailedSettings, ex);
                }

                // force re-verification of all settings submitted
                deviceCache.Clear();

                // verify the settings just issued
                foreach (Setting setting in VerifySettings(device, perFormFailedSettings))
                {
                    // only add the settings if they don't exist in the failed settings list
                    if (failedSettings.Find(delegate(Setting item) { return setting.ConfigItemId == item.ConfigItemId; }) == null)
                    {
                        failedSettings.Add(setting);
                    }
                }
            }

            // build the exception for the failed settings if applicable
            if (failedSettings.Any())
            {
                Log.ErrorFormat("Web.WriteBackCache: Failed to set {0} items", failedSettings.Count);
                WebSettingVerifyException ex = new WebSettingVerifyException(
                    string.Format("Verify Error: Failed to set {0} requested items", failedSettings.Count), 
                    failedSettings);
                // Each failed setting gets the combined exception before it is thrown, so callers
                // can find the cause on the setting.
                SetExceptionInSettings(failedSettings, ex);
                ThrowExceptionMessageWithLogging(ex);
            }

            return response;
        }
        
        /// <summary>
        /// Write-back method for HTTP POST settings with multipart form content-type
        /// </summary>
        /// <param name="device">device to be processed</param>
        /// <param name="webSettingMultiPartList">list of WebSettings each containing the url and content to be posted</param>
        private object PostSettings(DeviceAddress device, List<WebSettingMultiPartFileUpload> webSettingMultiPartList)
        {
            object response = null;
            List<Setting> failedSettings = new List<Setting>();

            // these settings don't require reference to an HTML document, so the loop is simple
            foreach (WebSettingMultiPartFileUpload multipartSetting in webSettingMultiPartList)
            {
                // post multipart form and check the response
                response = this.PostMultiPart(device, multipartSetting);
                // The returned object is not examined; only null counts as failure, and the last
                // upload's response is the one returned.
                if (response == null)
                {
                    failedSettings.Add(multipartSetting);
                }
            }

            // perform verification here as well
            if (failedSettings.Count > 0)
            {
                WebSettingVerifyException ex = new WebSettingVerifyException(
                    string.Format("Verify Error: Failed to set {0} requested items", failedSettings.Count), 
                    failedSettings);
                
                ThrowExceptionMessageWithLogging(ex);
            }

            // let the caller know how many settings we processed
            Log.DebugFormat("Web.WriteBackCache: Successfully committed {0} cached settings on {1}", 
                webSettingMultiPartList.Count, device.HostAddress);

            return response;
        }

        /// <summary>
        /// Ensures the Web Get specific parameters are passed appropriately
        /// </summary>
        /// <param name="device">device object to be verified</param>
        /// <param name="setting">setting object to be verified</param>
        public void ValidateWebGetParameters(DeviceAddress device, WebSetting setting)
        {
            Validate(device, new WebSettingException("Device address not specified."));
            Validate(setting, new WebSettingException("Web setting not specified."));
            // Url and Field are required even for a chain, because both the chain's first fetch
            // and its status messages are built from them.
            Validate(setting.Url, new WebSettingException("Web setting Url not specified."));
            Validate(setting.Field, new WebSettingException("Web setting Field not specified."));
        }

        /// <summary>
        /// Ensures the Web Set specific parameters are passed appropriately
        /// </summary>
        /// <param name="device">device object to be verified</param>
        /// <param name="setting">setting object to be verified</param>
        public void ValidateWebSetParameters(DeviceAddress device, WebSetting setting)
        {
            ValidateWebGetParameters(device, setting);
            Validate(setting.Value, new WebSettingException("Web setting Value not specified."));
        }

        /// <summary>
        /// Ensures the Web Set specific parameters are passed appropriately
        /// </summary>
        /// <param name="device">device object to be verified</param>
        /// <param name="setting">setting object to be verified</param>
        public void ValidateWebSetParameters(DeviceAddress device, WebSettingChain setting)
        {
            ValidateWebGetParameters(device, setting);
            // For a chain, SettingsChain stands in for Value as the required payload.
            Validate(setting.SettingsChain, new WebSettingException("Web setting Value not specified."));
        }
    }
}
