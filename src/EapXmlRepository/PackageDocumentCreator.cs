using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace EapXmlRepository
{
    /// <summary>
    /// A named value that fills the placeholders of a ticket document.
    /// </summary>
    public class ValueHint
    {
        public string HintName { get; set; }

        /// <summary>
        /// "StringType", or "StringListType" for a hint whose value is a List&lt;string&gt;.
        /// </summary>
        public string HintType { get; set; }

        /// <summary>
        /// A string, a List&lt;string&gt;, or null when no value was given.
        /// </summary>
        public object HintValue { get; set; }
    }

    /// <summary>
    /// Creates ticket documents from a package of templates, Tickets/&lt;package&gt;.xml beside the
    /// assembly. A package holds Document elements, each with a Name and one template element;
    /// the package's DefaultDocument attribute names the document CreateDocument() takes. In a
    /// template, an element text or attribute value "{Name}" or "{Name:Type}" is a value hint.
    /// Resolving puts a string value in its place, repeats the element for each item of a list
    /// value, and removes the element or attribute of a hint that has no value.
    /// </summary>
    public class PackageDocumentCreator
    {
        private static readonly Regex Placeholder = new Regex(@"^\{(\w+)(?::(\w+))?\}$");

        private readonly XElement package;

        private XElement document;

        public PackageDocumentCreator(string package)
        {
            string directory = Path.GetDirectoryName(typeof(PackageDocumentCreator).Assembly.Location);
            this.package = XElement.Load(Path.Combine(directory, "Tickets", package + ".xml"));
        }

        public string CreatedDocumentString { get; private set; }

        public void CreateDocument()
        {
            this.CreateDocument((string)this.package.Attribute("DefaultDocument"));
        }

        public void CreateDocument(string documentName)
        {
            XElement template = this.package.Elements("Document").FirstOrDefault(d => (string)d.Attribute("Name") == documentName)
                ?? throw new ArgumentException("No ticket document " + documentName + " in package " + this.package.Attribute("Name"));
            this.document = new XElement(template.Elements().First());
            this.CreatedDocumentString = null;
        }

        public Dictionary<string, ValueHint> GetValueHints()
        {
            var hints = new Dictionary<string, ValueHint>();
            foreach (Match match in this.Placeholders().Select(p => Placeholder.Match(p.Value)))
            {
                if (!hints.ContainsKey(match.Groups[1].Value))
                {
                    string type = match.Groups[2].Success ? match.Groups[2].Value : "StringType";
                    hints.Add(match.Groups[1].Value, new ValueHint { HintName = match.Groups[1].Value, HintType = type });
                }
            }

            return hints;
        }

        public void ResolveAndFinalize(Dictionary<string, ValueHint> hints)
        {
            foreach (var placeholder in this.Placeholders().ToList())
            {
                hints.TryGetValue(Placeholder.Match(placeholder.Value).Groups[1].Value, out ValueHint hint);
                object value = hint?.HintValue;
                if (value is IEnumerable<string> list && !(value is string) && placeholder.Element != null)
                {
                    placeholder.Element.AddAfterSelf(list.Select(item => new XElement(placeholder.Element) { Value = item }));
                    placeholder.Element.Remove();
                }
                else if (value == null)
                {
                    placeholder.Remove();
                }
                else
                {
                    placeholder.Set(value.ToString());
                }
            }

            this.CreatedDocumentString = this.document.ToString();
        }

        private IEnumerable<(string Value, XElement Element, Action Remove, Action<string> Set)> Placeholders()
        {
            foreach (XElement element in this.document.DescendantsAndSelf().ToList())
            {
                foreach (XAttribute attribute in element.Attributes().Where(a => Placeholder.IsMatch(a.Value)).ToList())
                {
                    yield return (attribute.Value, null, attribute.Remove, v => attribute.Value = v);
                }

                if (!element.HasElements && Placeholder.IsMatch(element.Value))
                {
                    yield return (element.Value, element, element.Remove, v => element.Value = v);
                }
            }
        }
    }
}
