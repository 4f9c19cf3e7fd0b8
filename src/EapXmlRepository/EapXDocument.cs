using System.Linq;
using System.Text;
using System.Xml;

namespace EapXmlRepository
{
    /// <summary>
    /// Helpers for XML text received from devices.
    /// </summary>
    public static class EapXDocument
    {
        /// <summary>
        /// Returns the text without the characters that XML 1.0 forbids (NULs and other control
        /// characters, lone surrogates, U+FFFE and U+FFFF), so that it can be parsed.
        /// </summary>
        public static string SanitizeXmlString(string xml)
        {
            if (xml == null)
            {
                return null;
            }

            var result = new StringBuilder(xml.Length);
            for (int i = 0; i < xml.Length; i++)
            {
                if (XmlConvert.IsXmlChar(xml[i]))
                {
                    result.Append(xml[i]);
                }
                else if (i + 1 < xml.Length && XmlConvert.IsXmlSurrogatePair(xml[i + 1], xml[i]))
                {
                    result.Append(xml, i++, 2);
                }
            }

            return result.ToString();
        }
    }
}
