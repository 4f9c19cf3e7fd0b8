using System;
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;

namespace GalneVex.Html.HtmlAgilityPackAdaptor
{
    /// <summary>
    /// Wraps HtmlAgility pack members that represent an input html element.
    /// </summary>
    public class AgilityHtmlInputElement : IHtmlInputElement
    {
        private readonly HtmlNode htmlInputElement;

        /// <summary>
        /// Returns a wrapped HtmlNode that implements IHtmlInputElement.
        /// </summary>
        /// <param name="htmlInputElement"></param>
        public AgilityHtmlInputElement(HtmlNode htmlInputElement)
        {
            this.htmlInputElement = htmlInputElement;
        }

        /// <summary>
        /// Gets or sets the checked attribute.
        /// </summary>
        public bool Checked
        {
            get
            {
                if (htmlInputElement?.Attributes == null)
                {
                    return false;
                }
                return htmlInputElement.Attributes.Any(attribute => attribute.Name.Equals("checked", StringComparison.OrdinalIgnoreCase));
            }

            set
            {
                if (value)
                {
                    // Adding when checked is already present can produce a duplicate attribute.
                    // The getter still reads true either way.
                    htmlInputElement?.Attributes?.Add("checked", "checked");
                }
                else
                {
                    htmlInputElement?.Attributes?.Remove("checked");
                }
            }
        }

        /// <summary>
        /// Gets the form collection.
        /// </summary>
        public IEnumerable<IHtmlElement> Form
        {
            // Collects every input of every enclosing form, nesting included. Selects and
            // textareas are left out. An input outside any form gives an empty list.
            get
            {
                var list = new List<IHtmlElement>();
                foreach (var ancestor in htmlInputElement.Ancestors("form"))
                {
                    foreach (var input in ancestor.Descendants("input"))
                    {
                        list.Add(new AgilityHtmlElement(input));
                    }
                }
                return list;
            }
        }

        /// <summary>
        /// Gets the input element name.
        /// </summary>
        public string Name
        {
            get
            {
                return htmlInputElement?.GetAttributeValue("name", null);
            }
        }

        /// <summary>
        /// Gets or sets the input element value.
        /// </summary>
        public string Value
        {
            get
            {
                return htmlInputElement?.GetAttributeValue("value", null);
            }
            set
            {
                htmlInputElement?.SetAttributeValue("value", value);
            }
        }
    }
}
