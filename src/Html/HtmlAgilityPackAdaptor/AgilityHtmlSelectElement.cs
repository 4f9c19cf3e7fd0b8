using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;

namespace GalneVex.Html.HtmlAgilityPackAdaptor
{
    /// <summary>
    /// Wraps HtmlAgility pack members that represent a select html element.
    /// </summary>
    public class AgilityHtmlSelectElement : IHtmlSelectElement
    {
        private readonly HtmlNode htmlSelectElement;

        /// <summary>
        /// Instantiates a new IHtmlSelectElement.
        /// </summary>
        /// <param name="htmlSelectElement"></param>
        public AgilityHtmlSelectElement(HtmlNode htmlSelectElement)
        {
            this.htmlSelectElement = htmlSelectElement;
        }

        /// <summary>
        /// Gets the select element name.
        /// </summary>
        public string Name
        {
            get
            {
                return htmlSelectElement?.GetAttributeValue("name", null);
            }
        }

        /// <summary>
        /// Gets the collection of options or selections in the select element.
        /// </summary>
        public IEnumerable<IHtmlElement> Options
        {
            get
            {
                return GetOptionsAsElements();
            }
        }

        private IEnumerable<IHtmlElement> GetOptionsAsElements()
        {
            // The options are copied into a list, so each read of Options builds new wrappers.
            return htmlSelectElement.Descendants("option").Cast<HtmlNode>().Select(element => new AgilityHtmlElement(element)).ToList();
        }
    }
}
