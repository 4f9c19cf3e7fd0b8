using System.Linq;
using System.Text;

namespace GalneVex.Html.HtmlAgilityPackAdaptor
{
    /// <summary>
    /// Builds an html document using IHtmlAgilityPackAdaptor.
    /// </summary>
    public class AgilityHtmlDocumentBuilder : IHtmlDocumentBuilder
    {
        /// <summary>
        /// Creates an instance of IHtmlDocument with an array of bytes.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public IHtmlDocument GetHtmlDocument(byte[] data)
        {
            // Null input or input of only zero bytes, including an empty array, gives null. The
            // bytes are always decoded as UTF-8, whatever charset the page declares.
            if (data != null && !data.All(b => b == 0))
            {
                return new AgilityHtmlDocument(Encoding.UTF8.GetString(data));
            }
            return null;
        }

        /// <summary>
        /// Creates an instance of IHtmlDocument with a sring of html.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public IHtmlDocument GetHtmlDocument(string data)
        {
            // Null or empty gives null. Whitespace-only text is still parsed.
            if (!string.IsNullOrEmpty(data))
            {
                return new AgilityHtmlDocument(data);
            }
            return null;
        }
    }
}
