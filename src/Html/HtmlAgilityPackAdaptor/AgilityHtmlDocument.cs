using System;
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;
using HtmlDocument = HtmlAgilityPack.HtmlDocument;

namespace GalneVex.Html.HtmlAgilityPackAdaptor
{
    /// <summary>
    /// Wraps HtmlAgility pack members.
    /// </summary>
    public class AgilityHtmlDocument : IHtmlDocument
    {
        private readonly HtmlDocument htmlDocument;
        private string url;

        /// <summary>
        /// Instantiate a new instance of AgilityHtml document with a string of html.
        /// </summary>
        /// <param name="html"></param>
        public AgilityHtmlDocument(string html)
        {
            EapLog.GalneVexLog.Debug("Constructing a new Html document using HtmlAgilityPack.");
            
            // Force all form tags to be parsed
            HtmlNode.ElementsFlags.Remove("form");
            htmlDocument = new HtmlDocument();
            EapLog.GalneVexLog.Debug("Loading an Html document using HtmlAgilityPack.");
            htmlDocument.LoadHtml(html);
        }

        /// <summary>
        /// Gets the document element.
        /// </summary>
        public IHtmlElement DocumentElement
        {
            get
            {
                return new AgilityHtmlElement(htmlDocument?.DocumentNode);
            }
        }

        /// <summary>
        /// Gets the form element.
        /// </summary>
        public IEnumerable<IHtmlFormElement> Forms
        {
            get
            {
                // Descendants never returns null here, so this gives a lazy sequence, empty when
                // there are no forms.
                return htmlDocument.DocumentNode.Descendants("form") == null ? null : ConvertToListOfFormElements(htmlDocument.DocumentNode.Descendants("form"));
            }
        }

        /// <summary>
        /// Gets the title element.
        /// </summary>
        public string Title
        {
            get
            {
                // The first title element is the page's; an embedded SVG may hold more.
                return htmlDocument?.DocumentNode?.Descendants("title")?.FirstOrDefault()?.InnerText;
            }
        }

        /// <summary>
        /// Gets or sets the Url of the Html document.
        /// </summary>
        public string Url
        {
            get
            {
                return url;
            }
            set
            {
                url = value;
            }
        }

        /// <summary>
        /// Gets an element by its id.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public IHtmlElement GetElementById(string id)
        {
            // The first element in document order whose id or name matches exactly, with case
            // counted, is returned. Attribute names are matched without regard to case.
            foreach (var descendant in htmlDocument.DocumentNode.Descendants())
            {
                foreach (var attribute in descendant.Attributes)
                {
                    if (attribute.Name.Equals("id", StringComparison.OrdinalIgnoreCase)
                        || attribute.Name.Equals("name", StringComparison.OrdinalIgnoreCase))
                    {
                        if (attribute.Value.Equals(id))
                        {
                            return new AgilityHtmlElement(descendant);
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Gets an element by its tag name.
        /// </summary>
        /// <param name="tag"></param>
        /// <returns></returns>
        public IHtmlElementCollection GetElementsByTagName(string tag)
        {
            return new AgilityHtmlElementCollection(htmlDocument?.DocumentNode?.Descendants(tag)?.ToList());
        }

        /// <summary>
        /// Converts a list of HtmlNodes that are forms to a list of IHtmlFormElements.
        /// </summary>
        /// <param name="forms"></param>
        /// <returns></returns>
        private static IEnumerable<IHtmlFormElement> ConvertToListOfFormElements(IEnumerable<HtmlNode> forms)
        {
            return forms.Cast<HtmlNode>().Select(form => new AgilityHtmlFormElement(form));
        }
    }
}
