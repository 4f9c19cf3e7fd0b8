using System;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace GalneVex
{
    /// <summary>
    ///     An extension class to serialize and de-serialize an object.
    /// </summary>
    public static class XmlSerializationExtensions
    {
        /// <summary>
        ///     Converts XML DOM to a strongly typed class.
        /// </summary>
        /// <typeparam name="T">
        ///     Type of object.
        /// </typeparam>
        /// <param name="xml">
        ///     XML format.
        /// </param>
        /// <returns>
        ///     Strongly typed class instance.
        /// </returns>
        public static T XmlDeserialize<T>(this string xml) where T : class, new()
        {
            // If there's no xml string then return a default 
            if (null == xml)
            {
                return default(T);
            }

            var xs = new XmlSerializer(typeof(T));
            // DTD processing is prohibited and no resolver is set, so the parser never expands
            // entity declarations or fetches external resources named in the input.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (var read = new StringReader(xml))
            using (var reader = XmlReader.Create(read, settings))
            {
                // Any failure to deserialize, such as malformed XML or a root element that does
                // not match T, gives null instead of an exception, so callers cannot tell bad
                // input from a null input.
                try
                {
                    return (T)xs.Deserialize(reader);
                }
                catch (Exception)
                {
                    return default(T);
                }
            }
        }

        /// <summary>
        ///     Converts one object type into XML DOM.
        /// </summary>
        /// <typeparam name="T">
        ///     Type of object.
        /// </typeparam>
        /// <param name="obj">
        ///     Object instance.
        /// </param>
        /// <returns>
        ///     XML format.
        /// </returns>
        public static string XmlSerialize<T>(this T obj) where T : class, new()
        {
            // If there's no object instance
            if (null == obj)
            {
                return null;
            }

            var xmlSerializer = new XmlSerializer(typeof(T));
            // The invariant culture keeps the writer's formatting the same on every machine,
            // whatever the current thread culture is.
            using (var tw = new StringWriter(CultureInfo.InvariantCulture))
            {
                // The StringWriter reports UTF-16, so the XML declaration in the result names
                // utf-16 even if the text is later stored as UTF-8.
                xmlSerializer.Serialize(tw, obj);
                return tw.ToString();
            }
        }
    }
}
