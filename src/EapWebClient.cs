/*
 * Wraps the internal WebClient for calls to devices and adds a per-host choice of strict
 * certificate checking. Before sending, each download or upload records whether its host needs
 * full chain and revocation checks. That choice goes into a table shared by all instances. The
 * first instance built installs one process-wide certificate callback that reads this table. The
 * callback runs the strict check for flagged hosts and then defers to any callback installed
 * before it. Dispose removes the hosts this instance recorded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace GalneVex
{
    [DesignerCategory("")]
    public class EapWebClient : IDisposable, IEapWebClient
    {
        /// <summary>
        /// Seconds; used both as the request timeout and as the fallback timeout for fetching
        /// revocation lists.
        /// </summary>
        public const int EapWebClientDefaultTimeout = 60;

        private static readonly log4net.ILog Log = EapLog.GalneVexLog;
        private static readonly object DeviceTlsValidationFlagsLock = new object();
        private readonly EapInternalWebClient webClient = new EapInternalWebClient();
        private readonly int eapCrlUrlTimeout;
        /// <summary>
        /// Every host this instance has flagged, with repeats, so that Dispose can remove them from
        /// the shared table.
        /// </summary>
        private readonly List<string> clientAddressList = new List<string>();
        /// <summary>
        /// Maps a host name to whether its certificate chain must be fully checked. It is static
        /// and guarded by DeviceTlsValidationFlagsLock, because the certificate callback and every
        /// instance read and write it. It stays null until the first instance builds it.
        /// </summary>
        private static Dictionary<string, bool> deviceTlsValidationFlags;
        private bool disposed;

        public EapWebClient(NetworkCredential credentials)
        {
            InitializeServicePointManager();
            InitializeTlsValidationDelegate();

            webClient.Encoding = Encoding.UTF8;
            webClient.Timeout = EapWebClientDefaultTimeout;
            eapCrlUrlTimeout = GetCrlTimeout();

            // A WebProxy with no address sends requests directly instead of through the system
            // default proxy.
            webClient.Proxy = new WebProxy();
        }

        private void InitializeServicePointManager()
        {
            // Ignore the expect100Continue issue. See http://msdn.microsoft.com/en-us/library/system.net.httpwebrequest.expect100continue.aspx for more info
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        private void InitializeTlsValidationDelegate()
        {
            // Because the null check sits inside the lock, the callback is installed once per
            // process; later instances return at once.
            lock (DeviceTlsValidationFlagsLock)
            {
                if (deviceTlsValidationFlags != null)
                {
                    return;
                }

                deviceTlsValidationFlags = new Dictionary<string, bool>();
                var userName = string.Empty;

                RemoteCertificateValidationCallback applicationCallback = null;
                // Any callback installed before this one is captured here and consulted after the
                // host check passes, so an application-wide policy still applies.
                if (ServicePointManager.ServerCertificateValidationCallback != null)
                {
                    applicationCallback = ServicePointManager.ServerCertificateValidationCallback;
                }
                else
                {
                    // Ignore the expect100Continue issue. See http://msdn.microsoft.com/en-us/library/system.net.httpwebrequest.expect100continue.aspx for more info
                    ServicePointManager.Expect100Continue = false;
                    ServicePointManager.SecurityProtocol =
                        SecurityProtocolType.Tls | SecurityProtocolType.Tls11 |
                        SecurityProtocolType.Tls12;
                }

                // For a host flagged true, the certificate must pass the strict check and then the
                // captured callback, if any. For a host flagged false the strict check passes, and
                // with no captured callback the certificate is accepted whatever the policy
                // errors. For a host that is not in the table, and with no captured callback, only
                // a certificate with no SslPolicyErrors is accepted.
                ServicePointManager.ServerCertificateValidationCallback =
                    (sender, certificate, chain, errors) =>
                    {
                        var result = RunDatCertValidation(certificate, sender, errors, ref userName);

                        if (!result)
                        {
                            return false;
                        }

                        if (applicationCallback != null)
                        {
                            result = applicationCallback(sender, certificate, chain, errors);
                        }
                        else if (!IsRegisteredHost(sender))
                        {
                            result = errors == SslPolicyErrors.None;
                        }

                        return result;
                    };
            }
        }

        /// <summary>
        /// True only when sender is an HttpWebRequest whose host has an entry in the table, whether
        /// that entry is true or false.
        /// </summary>
        private static bool IsRegisteredHost(object sender)
        {
            var request = sender as HttpWebRequest;
            if (request == null)
            {
                return false;
            }

            lock (DeviceTlsValidationFlagsLock)
            {
                return deviceTlsValidationFlags.ContainsKey(request.RequestUri.Host);
            }
        }

        /// <summary>
        /// A missing host and a false flag both return true at once, since TryGetValue leaves false
        /// when the host is absent. Otherwise the chain is rebuilt with online revocation checks on
        /// every certificate, waiting up to eapCrlUrlTimeout seconds for revocation lists. Any
        /// chain status other than NoError, or any SSL policy error, fails the certificate.
        /// </summary>
        private bool RunDatCertValidation(X509Certificate certificate, object sender, SslPolicyErrors errors, ref string userName)
        {
            bool flagDeviceForTlsValidation;
            var requestedHost = ((HttpWebRequest)sender).RequestUri.Host;
            lock (DeviceTlsValidationFlagsLock)
            {
                deviceTlsValidationFlags.TryGetValue(requestedHost, out flagDeviceForTlsValidation);
            }
            if (!flagDeviceForTlsValidation)
            {
                return true;
            }

            var chain = new X509Chain
                                 {
                                     ChainPolicy =
                                         {
                                             RevocationFlag = X509RevocationFlag.EntireChain,
                                             RevocationMode = X509RevocationMode.Online,
                                             UrlRetrievalTimeout = new TimeSpan(0, 0, eapCrlUrlTimeout)
                                         }
                                 };
            chain.Build(new X509Certificate2(certificate));
            var chainHasErrors = false;

            // Logs every failing chain status before deciding, instead of stopping at the first
            // one.
            foreach (var x509ChainStatus in chain.ChainStatus)
            {
                if (x509ChainStatus.Status != X509ChainStatusFlags.NoError)
                {
                    Log.DebugFormat("EapWebClient: Certificate validation chain error: {0}", x509ChainStatus.StatusInformation);
                    chainHasErrors = true;
                }
            }

            if (!chainHasErrors && errors == SslPolicyErrors.None)
            {
                Log.DebugFormat("EapWebClient: Certificate validation succeeded for address {0}.", requestedHost);
                return true;
            }

            if (chainHasErrors)
            {
                Log.DebugFormat("EapWebClient: Certificate validation failed for address {0}.", requestedHost);
                return false;
            }

            if (errors != SslPolicyErrors.None)
            {
                Log.DebugFormat("EapWebClient: Certificate validation failed for address {0}.  ({1}:{2})", requestedHost, sender, errors);
                return false;
            }

            Log.DebugFormat("EapWebClient: Certificate validation is disabled for address {0}.", requestedHost);
            return true;
        }

        private void UpdateTlsValidationFlag(string address, bool validateTlsCertificate)
        {
            // An address that is not an absolute URI throws here, before any request is made.
            var addressUri = new Uri(address);

            // Remove the port from the Uri.Authority so host comparison will work
            var host = addressUri.Host;

            lock (DeviceTlsValidationFlagsLock)
            {
                // Removing and then adding overwrites any earlier flag, so the last call for a
                // host wins, even when another instance made it.
                if (deviceTlsValidationFlags.ContainsKey(host))
                {
                    deviceTlsValidationFlags.Remove(host);
                }

                deviceTlsValidationFlags.Add(host, validateTlsCertificate);
                clientAddressList.Add(host);
            }
        }

        /// <summary>
        /// Reads eapCRLURLTimeout from the appSettings of the configuration file opened for this
        /// assembly's path. A missing key or a non-integer value such as abc keeps 60, while 30
        /// gives 30 seconds.
        /// </summary>
        private int GetCrlTimeout()
        {
            var returnTimeout = EapWebClientDefaultTimeout;

            var entryAssembly = GetType().Assembly.Location;
            var configuration = ConfigurationManager.OpenExeConfiguration(entryAssembly);
            var timeoutSetting = ((AppSettingsSection)configuration.GetSection("appSettings")).Settings["eapCRLURLTimeout"];
            var value = timeoutSetting != null ? timeoutSetting.Value : null;

            try
            {
                int parsedTimeout;
                if (int.TryParse(value, out parsedTimeout))
                {
                    returnTimeout = parsedTimeout;
                }
            }
            catch (Exception e)
            {
                Log.DebugFormat("EapWebClient: CRL timeout exception: {0}.", e.Message);
            }

            return returnTimeout;
        }

        public bool AllowAutoRedirect
        {
            get { return webClient.AutoRedirect; }
            set { webClient.AutoRedirect = value; }
        }

        /// <summary>
        /// Replaces any previous credentials with one Basic entry for the scheme, host and port of
        /// url. Any path in url is dropped, so requests to every path on that server get these
        /// credentials.
        /// </summary>
        public void CacheBasicCredentials(string url, string user, string password)
        {
            webClient.Credentials = new CredentialCache
                                    {
                                        {
                                            new Uri(new Uri(url).GetLeftPart(UriPartial.Authority)),
                                            "Basic",
                                            new NetworkCredential(user, password)
                                        }
                                    };
        }

        public bool EnableCompression
        {
            get { return webClient.EnableCompression; }
            set { webClient.EnableCompression = value; }
        }

        public WebHeaderCollection Headers
        {
            get { return webClient.Headers; }
        }

        public bool KeepAlive
        {
            get { return webClient.KeepAlive; }
            set { webClient.KeepAlive = value; }
        }

        public IWebProxy Proxy
        {
            get { return webClient.Proxy; }
            set { webClient.Proxy = value; }
        }

        public WebHeaderCollection ResponseHeaders
        {
            get { return webClient.ResponseHeaders; }
        }

        /// <summary>
        /// Seconds; the internal client converts them to milliseconds for each request.
        /// </summary>
        public int Timeout
        {
            get { return webClient.Timeout; }
            set { webClient.Timeout = value; }
        }

        /// <summary>
        /// Each request method sets its host's flag before sending, so the certificate callback
        /// sees the choice made for this call.
        /// </summary>
        public byte[] DownloadData(string address, bool validateTlsCertificate)
        {
            UpdateTlsValidationFlag(address, validateTlsCertificate);
            return webClient.DownloadData(address);
        }

        public string DownloadString(string address, bool validateTlsCertificate)
        {
            UpdateTlsValidationFlag(address, validateTlsCertificate);
            return webClient.DownloadString(address);
        }

        public byte[] UploadData(string address, byte[] data, bool validateTlsCertificate)
        {
            UpdateTlsValidationFlag(address, validateTlsCertificate);
            return webClient.UploadData(address, data);
        }

        public byte[] UploadData(string address, string method, byte[] data, bool validateTlsCertificate)
        {
            UpdateTlsValidationFlag(address, validateTlsCertificate);
            return webClient.UploadData(address, method, data);
        }

        public string UploadString(string address, string data, bool validateTlsCertificate)
        {
            UpdateTlsValidationFlag(address, validateTlsCertificate);
            return webClient.UploadString(address, data);
        }

        public string UploadString(string address, string method, string data, bool validateTlsCertificate)
        {
            UpdateTlsValidationFlag(address, validateTlsCertificate);
            return webClient.UploadString(address, method, data);
        }

        /// <summary>
        /// Only an explicit Dispose releases anything. A second call returns at once because
        /// disposed is set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (!disposing)
            {
                return;
            }

            webClient?.Dispose();
            CleanUp();

            disposed = true;
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true); // The true means we are disposing
            GC.SuppressFinalize(this); // Disable finalizer          
        }

        #endregion

        /// <summary>
        /// Takes the lock once per host, so the callback can read the table between removals.
        /// </summary>
        private void CleanUp()
        {
            foreach (var client in clientAddressList)
            {
                lock (DeviceTlsValidationFlagsLock)
                {
                    deviceTlsValidationFlags.Remove(client);
                }
            }
        }
    }
}
