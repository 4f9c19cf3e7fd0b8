using GalneVex.Html;

namespace GalneVex
{
    /// <summary>
    /// Builds html documents.
    /// </summary>
    public interface IHtmlDocumentBuilder
    {
        /// <summary>
        /// Null for input that is missing or all zeros.
        /// </summary>
        IHtmlDocument GetHtmlDocument(byte[] data);

        /// <summary>
        /// Null for a null or empty string.
        /// </summary>
        IHtmlDocument GetHtmlDocument(string data);
    }
}
