using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;

namespace GalneVex.Html.HtmlAgilityPackAdaptor
{
    /// <summary>
    /// Wraps HtmlAgility pack members.
    /// </summary>
    public class AgilityHtmlFormElement : IHtmlFormElement
    {
        private readonly HtmlNode htmlFormElement;

        /// <summary>
        /// Instantiates a new IHtmlFormElement.
        /// </summary>
        /// <param name="htmlFormElement"></param>
        public AgilityHtmlFormElement(HtmlNode htmlFormElement)
        {
            this.htmlFormElement = htmlFormElement;
        }

        /// <summary>
        /// Gets the web address where the form data is submitted.
        /// </summary>
        public string Action
        {
            get
            {
                // Null when the form has no lowercase action attribute. Only &amp; is decoded,
                // not other entities.
                return htmlFormElement?.Attributes.FirstOrDefault(attribute => attribute.Name.Equals("action"))?.Value.Replace("&amp;", "&");
            }
        }

        /// <summary>
        /// Gets the collection of elements in the form.
        /// </summary>
        public IEnumerable<IHtmlElement> Elements
        {
            get
            {
                // Every descendant is included, text nodes too, and the sequence is built again on
                // each pass.
                return htmlFormElement?.Descendants().Select(ele => new AgilityHtmlElement(ele));
            }
        }

        /// <summary>
        /// Gets the name of the form.
        /// </summary>
        public string Name
        {
            get
            {
                return htmlFormElement?.GetAttributeValue("name", null);
            }
        }

        /// <summary>
        /// Gets an element of the form by its field name.
        /// </summary>
        /// <param name="fieldName">Field name of the element.</param>
        /// <returns></returns>
        public object Item(string fieldName)
        {
            // A match returns the matching field's node. A name or id is compared exactly, with
            // case counted.
            foreach (var descendant in htmlFormElement.Descendants())
            {
                foreach (var attribute in descendant.Attributes)
                {
                    if (attribute.Name.Equals("id", System.StringComparison.OrdinalIgnoreCase)
                        || attribute.Name.Equals("name", System.StringComparison.OrdinalIgnoreCase))
                    {
                        if (attribute.Value.Equals(fieldName))
                        {
                            return descendant;
                        }
                    }
                }
            }
            return null;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            return obj.GetType() == GetType() && Equals((AgilityHtmlFormElement) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Uses the same Action and Id as Equals, so forms that are equal hash the same.
                return ((11*397) ^ (Action != null ? Action.GetHashCode() : 0))*397 ^
                       (htmlFormElement?.Id != null ? htmlFormElement.Id.GetHashCode() : 0);
            }
        }

        private bool Equals(AgilityHtmlFormElement other)
        {
            // Two forms count as equal when they have the same action and the same node id, even
            // if they wrap different nodes.
            return !(other is null) && string.Equals(Action, other.Action) && htmlFormElement?.Id == other.htmlFormElement?.Id;
        }
    }
}
