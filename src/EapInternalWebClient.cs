/*
 * Extends WebClient so that each HTTP request it creates takes the redirect, keep-alive, proxy,
 * timeout and gzip settings held on the client.
 */
using System.Net;

namespace GalneVex
{
    internal class EapInternalWebClient : WebClient
    {
        public EapInternalWebClient()
            : base()
        {
        }

        bool autoRedirect = true;

        protected override WebRequest GetWebRequest(System.Uri address)
        {
            var request = base.GetWebRequest(address);

            var httpWebRequest = request as HttpWebRequest;
            // Requests that are not HttpWebRequest, such as those for file URIs, are returned
            // without any of these settings.
            if (httpWebRequest != null)
            {
                httpWebRequest.AllowAutoRedirect = this.AutoRedirect;
                httpWebRequest.PreAuthenticate = true;
                httpWebRequest.KeepAlive = this.KeepAlive;
                httpWebRequest.Proxy = this.Proxy;
                // Timeout is held in seconds and converted here, so the default of 60 becomes
                // 60000 ms on the request.
                httpWebRequest.Timeout = Manager.GetMilliseconds(this.Timeout);
                if (EnableCompression)
                {
                    httpWebRequest.AutomaticDecompression = DecompressionMethods.GZip;
                }
            }

            return request;
        }

        public bool AutoRedirect
        {
            get { return autoRedirect; }
            set { autoRedirect = value; }
        }

        public bool EnableCompression { get; set; }
        public bool KeepAlive { get; set; }
        public int Timeout { get; set; }
    }
}
