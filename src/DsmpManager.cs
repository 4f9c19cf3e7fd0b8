using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Xml;
using System.Net;
using System.Threading;
using System.Globalization;

namespace GalneVex
{
  /// <summary>
  /// Reads and writes device settings over DSMP. Values requested through
  /// SetSettingValue are cached per device address and DSMP URL, and are posted
  /// to the device in a single ticket by WriteBackCache, which then verifies
  /// the settings on the device.
  /// </summary>
  public class DsmpManager : Manager
  {
    #region Public declarations
    public const string DefaultDsmpPath = "/hp/device/this.wjadsdsmp"; 
    public const string GetCommand = 
@"<?xml version=""1.0""?>
<MfpCommands xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
    <GetMfpRecordFromDevice CommandID='156'>
    <Request IgnoreMfpOwnership='true' />
    </GetMfpRecordFromDevice>
</MfpCommands>";

    public const string SetCommand = 
@"<?xml version=""1.0""?>
<MfpCommands xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
    <SetMfpRecordInDevice CommandID='180'>
    <Request>
    {0}
    </Request>
    </SetMfpRecordInDevice>
</MfpCommands>";

    public const string GetDssCommand =
@"<?xml version=""1.0""?>
<MfpCommands>
    <GetMfpServerIpAddress CommandID='158'>
        <Request></Request>
    </GetMfpServerIpAddress>
</MfpCommands>";

    public const string DomainElementXml =
@"
<DomainList PartialList=""false"">
<Domain Name="""">
    <Krb5AccessInfo ServerName="""" Port="""" AlternateDomain="""" />
    <Krb5LdapAccessInfo LdapBindMethod=""LDAP_LOGIN_KERBEROS"" LdapUserCred=""true"" LdapUser="""" LdapPassword="""" 
        LdapBindPrefix="""" LdapBindRoot="""" LdapServer="""" LdapPort=""389"" reverseDNS=""true"" />
    <Krb5LdapSearchInfo LdapSearchRoot="""" LdapEmailAttr=""mail"" LdapNameAttr=""displayName"" />
    <Krb5PKInitInfo OcspEnabled=""false"" OcspUrl="""" OcspUnknownValid=""false"" OcspAddNonce=""false"" CrlEnabled=""false"" CrlUrl="""" CrlExpiredUse=""0"" />
  </Domain>
</DomainList>";

    public const string DomainListXpath = "//MfpRecord/AuthenticationSettings/DeviceKrb5Info/DomainList";

    public const string Multipart = "---------------------------7da10f1750d6e";
    public const string DsmpRequest =
@"--{0}
Content-Disposition: form-data; name=""xml_request""

{1}
--{0}--
";
    #endregion


    /// <summary>
    /// Each manager instance holds its own caches. deviceCache keeps fetched MfpRecord documents,
    /// and clientCache keeps the values waiting to be written.
    /// </summary>
    public DsmpManager()
    {
      WebManager.SetAllowUnsafeHeaderParsing();
      deviceCache = new Cache2<string, string, XDocument>();
      clientCache = new Cache2<string, string, Dictionary<string, DsmpSetting>>();
    }


    /// <summary>
    /// Smart devices are reached over plain HTTP through a resourcePath query with the path
    /// URL-encoded. All other devices use HTTPS, and IPv6 hosts are bracketed, for example
    /// "[fe80::1]".
    /// </summary>
    private static string GetDsmpPostUrl(DeviceAddress device)
    {
      var domain = device.HostAddress;
      var path = DefaultDsmpPath;
      if (DeviceAddress.IsSmartDevice(device.HostAddress))
      {
        return Uri.UriSchemeHttp + "://" + domain + "/http?resourcePath=" +
            WebUtility.UrlEncode(path);
      }

      if (device.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
      {
        domain = string.Format("[{0}]", domain);
      }

      return Uri.UriSchemeHttps + "://" + domain + path;
    }
    

    /// <summary>
    /// Given a DsmpSetting, this method will generate the xpath that locates
    /// the setting's element in the <MfpRecord/> document, narrowed to a single
    /// Domain element of the Kerberos domain list by DomainNameHint or
    /// DomainIndexHint.
    /// </summary>
    /// <param name="setting"></param>
    /// <returns></returns>
    private string GenerateXPath(DsmpSetting setting)
    {
      // Dots in Element become path steps. For example "MfpRecord.A.B" becomes "//MfpRecord/A/B".
      var xpath = "//" + setting.Element.Replace('.', '/');
      if (setting.DomainNameHint != null)
      {
        // The name hint is applied only when the path lies under DomainListXpath. The index hint
        // is not limited that way. Domain names are matched in upper case, as a new one is written.
        if (xpath.Contains(DomainListXpath))
        {
          xpath = xpath.Replace("/DomainList/Domain", 
              string.Format("/DomainList/Domain[@Name='{0}']", setting.DomainNameHint.ToUpper()));
        }
      }
      else if (setting.DomainIndexHint > 1)
      {
        xpath = xpath.Replace("/DomainList/Domain", 
            string.Format("/DomainList/Domain[position()='{0}']", setting.DomainIndexHint));
      }
      return xpath;
    }

    /// <summary>
    /// Generate a cache key for the the DsmpSetting combinations DSMP URL,
    /// AdminUser, and AdminPassword
    /// </summary>
    /// <param name="device"></param>
    /// <param name="setting"></param>
    public string GetDeviceCacheKey(DeviceAddress device, DsmpSetting setting)
    {
      // The admin password is part of this key, so documents fetched with different credentials
      // are cached apart.
      return String.Format("{0}.{1}.{2}", 
          GetDsmpPostUrl(device),
          setting.DeviceCredentials.AdminUserName,
          setting.DeviceCredentials.AdminPassword);
    }
    
    //DSMP I/O routines
    /// <summary>
    /// Uses WebClient to post a DSMP request and will
    /// return the response as an XDocument. May throw
    /// WebException or DsmpSettingException.
    /// </summary>
    private XDocument Get(
        DeviceAddress device,
        NetLibDeviceCredentials credentials,
        int delay,
        string command)
    {
      string message = "Dsmp.Get(" + device.HostAddress + ", " + delay + ")";
      Log.Debug(message);
      string url = GetDsmpPostUrl(device);
      EapWebClient client = null;
      XDocument result = null;

      DateTime startTime = DateTime.Now;

      try
      {
        client = new EapWebClient(new NetworkCredential(credentials.AdminUserName, credentials.AdminPassword));
        client.CacheBasicCredentials(url, 
            credentials.AdminUserName, 
            credentials.AdminPassword);

        // The delay is split, with half slept before the request and half in finally after it.
        SleepHalftime(delay);

        client.Headers.Add("Content-Type", "multipart/form-data; boundary=" + Multipart);
        client.KeepAlive = false;
        string httpPostContent = String.Format(CultureInfo.InvariantCulture,
            DsmpRequest, Multipart, command);

        startTime = DateTime.Now;
        string response = client.UploadString(url, httpPostContent, credentials.RequireValidTLSCertificate);
        Log.Debug("Dsmp.Get: Raw response (" + url + "," + response + " )");

        //drop the NULL octets from the response
        response = response.Replace("\0", String.Empty);
        result = XDocument.Parse(response);
        Log.Debug("Dsmp.Get: Received response (" + url + "," + result + " )");
        Log.Debug("Dsmp.Get: Returning document from " + url + " to caller");
      }
      catch (WebException we)
      {
        // If the handler returns without throwing, result stays null and the caller receives null.
        WebExceptionHandler.Handle(device, this, message, startTime, we);
      }
      finally
      {
        if (client != null) client.Dispose();
        SleepHalftime(delay);
      }

      return result;
    }


    /// <summary>
    /// Uses WebClient to post a DSMP request with an XML document
    /// as payload. May throw WebException or DsmpSettingException
    /// </summary>
    private void Set(
        DeviceAddress device,
        string url,
        NetLibDeviceCredentials credentials,
        XDocument xml)
    {
      string message = "Dsmp.Set(" + url + ")";
      string failMessage = message + " failed.";
      Log.Debug(message);

      EapWebClient client = null;
      DateTime startTime = DateTime.Now;

      try
      {
        client = new EapWebClient(new NetworkCredential(credentials.AdminUserName, credentials.AdminPassword));
        client.CacheBasicCredentials(url, credentials.AdminUserName, credentials.AdminPassword);

        client.Headers.Add("Content-Type", "multipart/form-data; boundary=" + Multipart);
        // Only the MfpRecord element is embedded into SetCommand, not the whole fetched document.
        XElement command = xml.XPathSelectElement("//MfpRecord");
        if (command == null)
        {
          failMessage += " MfpRecord element not found in document.";
          ThrowExceptionMessageWithLogging(new DsmpSettingException(failMessage));
        }

        string httpPostContent = String.Format(
            CultureInfo.InvariantCulture,
            DsmpRequest,
            Multipart,
            String.Format(CultureInfo.InvariantCulture, SetCommand, command));
        Log.Debug("Dsmp.Set: Posting DSMP request (" + url + "," + httpPostContent + " )");

        startTime = DateTime.Now;
        string response = client.UploadString(url, httpPostContent, credentials.RequireValidTLSCertificate);
        response = response.Replace("\0", String.Empty);
        XDocument responseDocument = XDocument.Parse(response);

        XElement dsmpResponse = responseDocument.XPathSelectElement("//Response");
        if (dsmpResponse == null)
        {
          failMessage += " Response element was not found in response.";
          ThrowExceptionMessageWithLogging(new DsmpSettingException(failMessage));
        }

        XAttribute accessReturnCode = dsmpResponse.Attribute("MfpAccessReturnCode");
        if (accessReturnCode == null)
        {
          failMessage += " MfpAccessReturnCode was not found in response.";
          ThrowExceptionMessageWithLogging(new DsmpSettingException(failMessage));
        }

        // Any return code other than MFP_ACCESS_SUCCESSFUL counts as failure, even when the HTTP
        // post itself succeeded.
        if (accessReturnCode.Value.Equals("MFP_ACCESS_SUCCESSFUL") == false)
        {
          failMessage += " Return code was " + accessReturnCode.Value +
              " instead of MFP_ACCESS_SUCCESSFUL";
          ThrowExceptionMessageWithLogging(new DsmpSettingException(failMessage));
        }

        Log.Debug("Dsmp.Set: Returning response for " + url + " to caller");
      }
      catch (WebException we)
      {
        WebExceptionHandler.Handle(device, this, message, startTime, we);
      }
      finally
      {
        if (client != null) client.Dispose();
      }
    }


    /// <summary>
    /// Gets the value of a setting, which must be a DsmpSetting.
    /// </summary>
    /// <param name="device"></param>
    /// <param name="setting"></param>
    /// <returns></returns>
    public override string GetSettingValue(DeviceAddress device, Setting setting)
    {
      // The cast throws InvalidCastException for any Setting that is not a DsmpSetting.
      return GetSettingValue(device, (DsmpSetting)setting);
    }

    /// <summary>
    /// Caches the value of a setting, which must be a DsmpSetting, for the
    /// next write back.
    /// </summary>
    /// <param name="device"></param>
    /// <param name="setting"></param>
    public override void SetSettingValue(DeviceAddress device, Setting setting)
    {
      SetSettingValue(device, (DsmpSetting)setting);
    }

    /// <summary>
    /// Gets the value for the DSMP setting using the host IP address first to determine if 
    /// any DSMP settings were requested to be set for the device.  If so, the cached write
    /// back value is returned.  Otherwise a get command is issued to the device and the
    /// value is returned.
    /// </summary>
    /// <exception cref="DsmpSettingException"></exception>
    /// <param name="device"></param>
    /// <param name="setting"></param>
    /// <returns></returns>
    public string GetSettingValue(DeviceAddress device, DsmpSetting setting)
    {
      string failMessage = "Dsmp.GetSettingValue (" + device.HostAddress + "," + setting.Id + ")" + " failed.";

      ValidateDsmpGetParameters(device, setting);

      //check the client-side cache for this host and setting.Id and DSMP Post URL
      var clientCacheDevice = clientCache.Find(device.HostAddress, GetDsmpPostUrl(device));
      if (clientCacheDevice != null)
      {
        DsmpSetting cachedSetting = null;

        if (clientCacheDevice.ContainsKey(setting.Id))
        {
          cachedSetting = clientCacheDevice[setting.Id];
        }

        if (cachedSetting != null)
        {
          Log.DebugFormat("Dsmp.GetSettingValue (" + device.HostAddress + "," + setting.Id + ") = ("
              + cachedSetting.Value + ") (client cache)");
          return cachedSetting.Value;
        }
      }

      //not in the client cache
      string source = "(device cache)";
      // The device document is fetched once and then reused from the cache until ClearCache or
      // WriteBackCache clears it.
      var document = deviceCache.Find(device.HostAddress,
          GetDeviceCacheKey(device, setting));

      if (document == null)
      {
        document = Get(device,
            setting.DeviceCredentials,
            setting.GetDelay,
            GetCommand);
        source = "(device)";
        deviceCache.Add(device.HostAddress,
            GetDeviceCacheKey(device, setting),
            document);
      }

      var element = document.XPathSelectElement(GenerateXPath(setting));
      if (element == null)
      {
        // A missing element under the domain list returns null rather than throwing, which lets
        // SetSettingValue go on and cache the value.
        if (GenerateXPath(setting).Contains(DomainListXpath))
        {
          Log.DebugFormat("Dsmp.GetSettingValue ("
              + device.HostAddress + "," + setting.Id + ") element "
              + setting.Element + " not found in domain list (client cache)");
          return null;
        }

        ThrowExceptionMessageWithLogging(new DsmpSettingException("Element with id " + 
            setting.Element + " not found at " + 
            GetDsmpPostUrl(device)));
      }

      if (setting.Attribute == null)
      {
        string s;
        // An element with children or attributes is returned as its XML text. Otherwise only its
        // inner text is returned.
        if (element.HasElements == true || element.HasAttributes == true)
        {
          s = element.ToString();
        }
        else
        {
          s = element.Value;
        }

        Log.DebugFormat("Dsmp.GetSettingValue ("
            + device.HostAddress + "," + setting.Id + ") = (" + s
            + ") " + source);
        return s;
      }

      var attribute = element.Attribute(setting.Attribute);
      if (attribute == null)
      {
        failMessage += "Attribute " + setting.Attribute + " for element "
            + setting.Element + " not found at " + GetDsmpPostUrl(device);
        ThrowExceptionMessageWithLogging(new DsmpSettingException(failMessage));
      }

      if (attribute.Value == null)
      {
        failMessage += "Attribute " + setting.Attribute + " value for element "
            + setting.Element + " at " + GetDsmpPostUrl(device) + " is null ";
        ThrowExceptionMessageWithLogging(new DsmpSettingException(failMessage));
      }

      Log.DebugFormat("Dsmp.GetSettingValue ("
          + device.HostAddress + "," + setting.Id + ") = (" + attribute.Value +
          ") " + source);
      return attribute.Value;
    }

    public bool IsControlledByDss(
        DeviceAddress device,
        NetLibDeviceCredentials credentials)
    {
      // The device is not managed when its ServerIpAddress is "0.0.0.0".

      var deviceAddress = device.HostAddress;

      var document = new XDocument();

      try
      {
        // The suffix keeps this response apart from the MfpRecord document under the same URL and
        // credentials in deviceCache.
        var credKey = String.Format(
            "{0}.{1}.{2}&IsControlledByIss",
            GetDsmpPostUrl(device),
            credentials.AdminUserName,
            credentials.AdminPassword);
        document = deviceCache.Find(deviceAddress, credKey);
        if (document == null)
        {
          document = Get(device, credentials, 0, GetDssCommand);
          deviceCache.Add(deviceAddress, credKey, document);
        }
      }
      catch (XmlException e)
      {
        ThrowExceptionMessageWithLogging(
            new DsmpSettingException(
            e.Message,
            e));
      }

      if (document != null)
      {
        var response = document.XPathEvaluate(dssMgmtXpath) as System.Collections.IEnumerable;
        XAttribute serverIpAddress = null;
        // If several attributes match, the last one wins.
        foreach (var attribute in response)
        {
          serverIpAddress = (XAttribute)attribute;
        }
        if (serverIpAddress == null)
        {
          ThrowExceptionMessageWithLogging(
              new DsmpSettingException(
              "Could not find the ServerIpAddress attribute in device response"));
        }

        return serverIpAddress.Value.Equals(IPAddress.Any.ToString()) == false;
      }

      return false;
    }


    /// <summary>
    /// Caches the requested value of the setting for the device and its DSMP URL,
    /// unless the device already has that value. The cached values are posted to
    /// the device by WriteBackCache.
    /// </summary>
    /// <param name="device"></param>
    /// <param name="setting"></param>
    public void SetSettingValue(DeviceAddress device, DsmpSetting setting)
    {
      ValidateDsmpSetParameters(device, setting);

      if (!setting.AlwaysSet)
      {
        // A null current value, meaning a domain that is not present yet, never counts as already
        // set, so the value is still cached.
        string currentDSMPValue = GetSettingValue(device, setting);
        Log.Debug("Dsmp.SetSettingValue: Requested value = " + setting.Value + ", current value = " + currentDSMPValue);
        if (currentDSMPValue != null && currentDSMPValue.Equals(setting.Value))
        {
          Log.DebugFormat("Dsmp.SetSettingValue (" + device.HostAddress + "," + setting.Id + ", "
              + setting.Value + ") (already set)");
          return;
        }
      }

      //
      // check to see if the cache has settings for the device address and our 
      // DSMP URL.  If the setting already exists, replace it, otherwise append it.
      //
      string dsmpUrl = GetDsmpPostUrl(device);
      var forDevice = clientCache.Find(device.HostAddress, dsmpUrl);
      if (forDevice == null)
      {
        forDevice = new Dictionary<string, DsmpSetting>();
        clientCache.Add(device.HostAddress, dsmpUrl, forDevice);
      }

      // A later request for the same Id replaces the earlier one, so only the last value is
      // written.
      if (forDevice.ContainsKey(setting.Id))
      {
        Log.Verbose("Dsmp.SetSettingValue: Setting was already found in cache, removing it");
        forDevice.Remove(setting.Id);
      }
      forDevice.Add(setting.Id, setting);

      Log.DebugFormat("Dsmp.SetSettingValue ("
          + device.HostAddress + "," + setting.Id + ", " + setting.Value +
          ") (cached)");
    }

    /// <summary>
    /// Given a DsmpSetting and an XDocument of device settings, this 
    /// method will use the setting to find the path and xml attributes and values 
    /// to be assigned in document.  The given document will be updated to reflect
    /// the requested setting value for the given path and value.
    /// </summary>
    /// <exception cref="DsmpSettingException"></exception>
    /// <param name="document"></param>
    /// <param name="setting"></param>
    public void UpdateDocument(XNode document, DsmpSetting setting)
    {
      string failMessage = "Dsmp.UpdateDocument(" + setting.Id + ")" + " failed. ";

      var actualXpath = GenerateXPath(setting);

      var element = document.XPathSelectElement(actualXpath);
      if (element == null)
      {
        //Kerberos special case: the requested domain is not in the domain
        //list yet, so a new domain element is written into the ticket.
        if (actualXpath.Contains(DomainListXpath))
        {
          // If the document has no domain list, nothing is added and the lookup below throws.
          var domainList = document.XPathSelectElement(DomainListXpath);
          if (domainList != null)
          {
            //we'll create a copy of a the default XML schema for
            //the domain list element to add to the domain list in 
            //the response document.
            var domainElement = XElement.Parse(DomainElementXml);

            //the part of the xpath below the domain list
            var actualSubXpath = actualXpath.Substring(DomainListXpath.Length);
            if (setting.DomainNameHint != null)
            {
              var backingElement = domainElement.Element("Domain");
              if (backingElement != null)
              {
                var attr = backingElement.Attribute("Name");
                if (attr != null)
                {
                  // A new domain's Name is written in upper case, for example "corp.local" becomes
                  // "CORP.LOCAL".
                  attr.Value = setting.DomainNameHint.ToUpper();
                }
              }
            }

            //
            // Only replace the domain list in the document when the new
            // domain element holds the requested element.
            //

            if (domainElement.XPathSelectElement(actualSubXpath) != null)
            {
              // ReplaceAll removes every existing domain, so the posted ticket carries only this
              // new domain.
              domainList.ReplaceAll(domainElement.Element("Domain"));
              Log.DebugFormat("Dsmp.UpdateDocument (Kerberos special case - added domain ({0}) to request ticket (cached)",
                  domainElement.Element("Domain")?.Value);
            }
          }
        }

        element = document.XPathSelectElement(actualXpath);

        //Reformatted XPath or DOM traversal to get a target element failed.
        if (element == null)
        {
          failMessage += " Element with id " + setting.Element + " not found in document ";
          ThrowExceptionMessageWithLogging(new DsmpSettingException(failMessage));
        }
      }

      if (setting.Attribute == null)
      {
        element.Value = setting.Value;
        return;
      }

      var attribute = element.Attribute(setting.Attribute);
      if (attribute == null)
      {
        failMessage += "Attribute " + setting.Attribute + " for element "
            + setting.Element + " not found in document";
        ThrowExceptionMessageWithLogging(new DsmpSettingException(failMessage));
      }

      attribute.Value = setting.Value;
    }


    public void ClearCache(DeviceAddress device)
    {
      deviceCache.Clear(device.HostAddress);
    }


    public void ClearCache()
    {
      deviceCache.Clear();
    }


    /// <summary>
    /// Posts all cached values for the device in one ticket, waits the largest SetDelay, then reads
    /// every setting back. Both caches for the host are cleared first, so a failed write discards
    /// the cached requests.
    /// </summary>
    public void WriteBackCache(DeviceAddress device)
    {
      String forDevice = device.HostAddress;

      Validate(forDevice,
               new DsmpSettingException(
                   "Invalid host passed to write back method.  Host=" +
                   (String.IsNullOrEmpty(forDevice) ? "NOHOST" : forDevice)));

      string failMessage = string.Format("Dsmp.WriteBackCache {0}", forDevice) + " failed.";

      int maxSetDelay = 0;

      //
      // this is our DSMP URL for the settings that we're going to process
      //
      string dsmpPostURL = GetDsmpPostUrl(device);

      var forDSMPSetting = clientCache.Find(forDevice, dsmpPostURL);

      //
      // nothing was cached for this device and DSMP URL
      //
      if (forDSMPSetting == null || forDSMPSetting.Values.Count == 0)
      {
        return;
      }

      Log.VerboseFormat("Dsmp.WriteBackCache: Clearing client and device caches for {0}", forDevice);
      clientCache.Clear(forDevice);
      deviceCache.Clear(forDevice);

      var dsmpSettings = forDSMPSetting.Values.ToList();

      var dsmpSettingsCollection = dsmpSettings.ConvertAll(x => (Setting)x);


      if (dsmpSettingsCollection.Count == 0)
      {
        Log.ErrorFormat("Dsmp.WriteBackCache: Failed to convert dsmp settings to settings");
        return;
      }

      var lastDsmpCachedSetting = dsmpSettings.Last();

      try
      {
        // Credentials and delay come from the last cached setting. The post below uses the
        // credentials of the last setting applied.
        var baseDoc = deviceCache.Find(device.HostAddress, GetDeviceCacheKey(device, lastDsmpCachedSetting));
        if (baseDoc == null)
        {
          baseDoc = Get(
              device,
              lastDsmpCachedSetting.DeviceCredentials,
              lastDsmpCachedSetting.GetDelay,
              GetCommand);
        }

        NetLibDeviceCredentials credentials = null;

        Log.DebugFormat("Dsmp.WriteBackCache: Update document at {0}", dsmpPostURL);
        foreach (DsmpSetting dsmpSetting in dsmpSettings)
        {
          Log.DebugFormat("Dsmp.WriteBackCache: Update setting {0} = {1}", dsmpSetting.Id, dsmpSetting.Value);
          UpdateDocument(baseDoc, dsmpSetting);
          credentials = dsmpSetting.DeviceCredentials;
          maxSetDelay = Math.Max(maxSetDelay, dsmpSetting.SetDelay);
        }

        Log.DebugFormat("Dsmp.WriteBackCache: Post ticket to {0}", dsmpPostURL);
        Set(device, dsmpPostURL, credentials, baseDoc);
      }
      catch (Exception e)
      {
        // If HandleException does not throw, verification still runs after a failed post.
        HandleException(ref dsmpSettingsCollection, e);
      }

      Log.DebugFormat("Dsmp.WriteBackCache: Waiting {0} seconds after commit...", maxSetDelay);
      Thread.Sleep(GetMilliseconds(maxSetDelay));

      //Clear cache so that read backs go against the device
      Log.Debug("Dsmp.WriteBackCache: Verifying settings");
      // The device cache is cleared again so the verification reads come from the device rather
      // than the document that was just edited.
      deviceCache.Clear(forDevice);
      List<Setting> failures = VerifySettings(device, dsmpSettingsCollection);

      if (failures.Any())
      {
        failMessage += "Failed to set " + failures.Count +
            " requested objects";
        ThrowExceptionMessageWithLogging(new DsmpSettingVerifyException(failMessage, failures));
      }

      Log.DebugFormat("Dsmp.WriteBackCache: Successfully committed {0} cached settings on {1} ",
                        dsmpSettingsCollection.Count, forDevice);
    }


    public void ValidateDsmpGetParameters(DeviceAddress device, DsmpSetting setting)
    {
      Validate(device, new DsmpSettingException("Host IP address not specified."));
      Validate(setting, new DsmpSettingException("DSMP setting not specified."));
      Validate(setting.Element, new DsmpSettingException("DSMP setting Element not specified."));
    }

    public void ValidateDsmpSetParameters(DeviceAddress device, DsmpSetting setting)
    {
      ValidateDsmpGetParameters(device, setting);
      Validate(setting.Value, new DsmpSettingException("DSMP setting Value not specified."));
    }


    #region -- Private Declarations --

    private Cache2<String, String, XDocument> deviceCache = null;
    private Cache2<String, String, Dictionary<String, DsmpSetting>> clientCache = null;

    // locates the ServerIpAddress attribute in the device response
    // to a GetMfpServerIpAddress request.
    private string dssMgmtXpath = "//Response/@ServerIpAddress";

    #endregion
  }
}
