/*
 * Adapts one HtmlAgilityPack node to IHtmlElement. Attributes are read and written directly on the
 * wrapped node, so changes show in the parsed document. Input and select nodes can be rewrapped as
 * their specific element types. Select nodes are handled specially: reading their value reports
 * the option marked selected, and setting any attribute on one moves the selected mark between its
 * options instead of adding an attribute.
 */
using System;
using System.Web;
using HtmlAgilityPack;

namespace GalneVex.Html.HtmlAgilityPackAdaptor
{
    /// <summary>
    /// Wraps HtmlAgility pack members.
    /// </summary>
    public class AgilityHtmlElement : IHtmlElement
    {
        private readonly HtmlNode htmlElement;

        /// <summary>
        /// Returns a wrapped HtmlNode that implements IHtmlElement.
        /// </summary>
        /// <param name="htmlElement"></param>
        public AgilityHtmlElement(HtmlNode htmlElement)
        {
            this.htmlElement = htmlElement;
        }

        /// <summary>
        /// Is this an HtmlAgilityPack HtmlNode or element that represents an input?
        /// </summary>
        public IHtmlInputElement AsHtmlInputElement
        {
            get
            {
                // Tag names compare ignoring case, so both <Input> and <INPUT> qualify; any other
                // tag yields null.
                return htmlElement.Name.Equals("INPUT", StringComparison.OrdinalIgnoreCase) ? new AgilityHtmlInputElement(htmlElement) : null;
            }
        }

        /// <summary>
        /// Is this an HtmlAgilityPack HtmlNode or element that represents a select?
        /// </summary>
        public IHtmlSelectElement AsSelectElement
        {
            get
            {
                return htmlElement.Name.Equals("SELECT", StringComparison.OrdinalIgnoreCase) ? new AgilityHtmlSelectElement(htmlElement) : null;
            }
        }

        /// <summary>
        /// Gets the inner html of the element.
        /// </summary>
        public string InnerHtml
        {
            get
            {
                return htmlElement?.InnerHtml;
            }
        }

        /// <summary>
        /// Gets the tag name of the element.
        /// </summary>
        public string TagName
        {
            get
            {
                return htmlElement?.OriginalName;
            }
        }

        /// <summary>
        /// Returns the element's attribute.
        /// </summary>
        /// <param name="attributeName"></param>
        /// <returns></returns>
        public object GetAttribute(string attributeName)
        {
            string result = null;
            // For a select, only name, id, type and value are answered; any other attribute name
            // leaves the result null.
            if (htmlElement.Name.Equals("SELECT", StringComparison.OrdinalIgnoreCase))
            {
                if (attributeName.Equals("name", StringComparison.OrdinalIgnoreCase))
                {
                    result = htmlElement.GetAttributeValue("name", null);
                }
                else if (attributeName.Equals("id", StringComparison.OrdinalIgnoreCase))
                {
                    result = htmlElement.GetAttributeValue("id", null);
                }
                else if (attributeName.Equals("type", StringComparison.OrdinalIgnoreCase))
                {
                    // The type is a fixed string here and is not read from the node.
                    result = "select-one";
                }
                else if (attributeName.Equals("value", StringComparison.OrdinalIgnoreCase))
                {
                    // Every option descendant is scanned, including options inside nested groups.
                    // The break leaves only the attribute loop, so when several options carry
                    // selected, the value of the last one wins. With none selected, the result
                    // stays null. Example: options a and b both selected gives b.
                    foreach (var descendant in htmlElement.Descendants())
                    {
                        if (descendant.Name.Equals("option", StringComparison.OrdinalIgnoreCase))
                        {
                            foreach (var attribute in descendant.Attributes)
                            {
                                if (attribute.Name.Equals("selected", StringComparison.OrdinalIgnoreCase))
                                {
                                    result = descendant.GetAttributeValue("value", null);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // Attribute names match ignoring case; a missing attribute leaves the result null.
                foreach (var attribute in htmlElement?.Attributes)
                {
                    if (attribute.Name.Equals(attributeName, StringComparison.OrdinalIgnoreCase))
                    {
                        result = htmlElement.GetAttributeValue(attributeName, null);
                        break;
                    }
                }
            }
            // Entity references such as &amp; are decoded before the value is returned. A null
            // result stays null.
            return HttpUtility.HtmlDecode(result);
        }

        /// <summary>
        /// Sets an attribute of the element.
        /// </summary>
        /// <param name="name">Name.</param>
        /// <param name="value">Value.</param>
        public void SetAttribute(string name, object value)
        {            
            // On a select the name argument is ignored, and the value picks which option becomes
            // selected.
            if (htmlElement.Name.Equals("SELECT", StringComparison.OrdinalIgnoreCase))
            {
                //Remove all selected values.
                foreach (var descendant in htmlElement.Descendants())
                {
                    if (descendant.Name.Equals("option", StringComparison.OrdinalIgnoreCase))
                    {
                        if (descendant.Attributes.Contains("selected"))
                        {
                            descendant.Attributes.Remove("selected");
                        }
                    }
                }

                //Set the new one selected.
                foreach (var descendant in htmlElement.Descendants())
                {
                    if (descendant.Name.Equals("option", StringComparison.OrdinalIgnoreCase))
                    {
                        foreach (var attribute in descendant.Attributes)
                        {
                            // Any attribute of the option may match, not only value, and the match
                            // ignores case: "B" selects <option value="b">. Only the first
                            // matching option is marked. If nothing matches, or the value is null,
                            // no option stays selected, because every mark was cleared above.
                            if (attribute.Value.Equals(value?.ToString(), StringComparison.OrdinalIgnoreCase))
                            {
                                descendant.Attributes.Add("selected", "selected");
                                return;
                            }
                        }                        
                    }
                }
            }
            else
            {
                foreach (var attribute in htmlElement?.Attributes)
                {
                    if (attribute.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        // An existing attribute is overwritten, with a null value stored as an
                        // empty string.
                        htmlElement.SetAttributeValue(name, value?.ToString() ?? string.Empty);
                        return;
                    }
                }
                // Reached only when no existing attribute name matched; a null value is passed as
                // is here, not turned into an empty string.
                htmlElement?.Attributes?.Add(name, value?.ToString());
            }
        }
    }
}
