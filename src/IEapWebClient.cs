using System.Net;

namespace GalneVex
{
    /// <summary>
    /// Uploads data to a web address.
    /// </summary>
    public interface IEapWebClient
    {
        bool EnableCompression { get; set; }

        WebHeaderCollection Headers { get; }

        IWebProxy Proxy { get; set; }

        int Timeout { get; set; }

        /// <summary>
        /// The flag chooses whether the TLS certificate is checked for this one call.
        /// </summary>
        byte[] UploadData(string address, byte[] data, bool validateTlsCertificate);

        void Dispose();
    }
}
