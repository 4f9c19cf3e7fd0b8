/*
 * Wraps a list of HtmlAgilityPack nodes so that callers can take its first node as an
 * IHtmlElement. A null or empty list yields null rather than an element.
 */
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;

namespace GalneVex.Html.HtmlAgilityPackAdaptor
{
    public class AgilityHtmlElementCollection : IHtmlElementCollection
    {
        private List<HtmlNode> list;

        public AgilityHtmlElementCollection(List<HtmlNode> list)
        {
            this.list = list;
        }

        /// <summary>
        /// Retrieves the first member of a list of html elements.
        /// </summary>
        public IHtmlElement First
        {
            get
            {
                return list is null || !list.Any() ? null : new AgilityHtmlElement(list[0]);
            }
        }
    }
}
