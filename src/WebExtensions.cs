using System;
using System.Collections.Generic;


using HtmlAgilityPack;

using GalneVex.Html;

using NetToolWorks.Snmp;

namespace GalneVex
{
    public static class WebExtensions
    {
        /// <summary>
        /// Set the value of a form element.
        /// </summary>
        /// <param name="element">The form element to set.</param>
        /// <param name="value">the value to set</param>
        /// <remarks>
        /// For a checkbox the <c>value</c> sets its checked state (true if it
        /// cannot be parsed). For a radio button, the option of the same group
        /// whose value matches is checked and the group's others are unchecked.
        /// For all elements except checkboxes and radio buttons the <c>value</c> is
        /// also stored in the value attribute.
        /// </remarks>
        public static void SetValue(this IHtmlElement element, string value)
        {
            var name = (string)element.GetAttribute("name");
            var type = (string)element.GetAttribute("type");

            if (type != null && type.Equals("checkbox"))
            {
                // Any value that does not parse as a bool, including null, checks the box. Only
                // "false", in any case, unchecks it.
                element.AsHtmlInputElement.Checked = !bool.TryParse(value, out var bValue) || bValue;
                return;
            }
            else if (type != null && type.Equals("radio"))
            {
                var radio = element.AsHtmlInputElement;
                if (name != null)
                {
                    // Walks every element of the form. Each one is cast to an input, and the
                    // other options of the same group get Checked = false.
                    foreach (IHtmlElement c in radio.Form)
                    {
                        var option = c.AsHtmlInputElement;
                        // value must not be null here, or Equals throws.
                        if (name.Equals(option.Name) && value.Equals(option.Value))
                        {
                            option.Value = value;
                            option.Checked = true;
                        }
                        else if (name.Equals(option.Name))
                        {
                            option.Checked = false;
                        }
                    }
                }
                return;
            }

            element.SetAttribute("value", value);
        }

        /// <summary>
        /// Get the value of a form element, based on element type.
        /// </summary>
        /// <param name="element">The form element whose value to retrieve.</param>
        /// <returns>The value of the form element.</returns>
        internal static string GetValue(this IHtmlElement element)
        {
            var type     = (string)element.GetAttribute("type");
            var isRadio  = type != null && type.Equals("radio");
            var isCheck  = type != null && type.Equals("checkbox");

            if (isCheck)
            {
                return element.AsHtmlInputElement.Checked.ToString();
            }

            if (isRadio)
            {
                var name  = (string)element.GetAttribute("name");
                var radio = element.AsHtmlInputElement;
                if (name != null)
                {
                    // Returns the value of the checked input of this radio group.
                    foreach (IHtmlElement c in radio.Form)
                    {
                        if (name.Equals(c.AsHtmlInputElement.Name) && c.AsHtmlInputElement.Checked)
                        {
                            return (string)c.GetAttribute("value");
                        }
                    }
                }
            }

            return (string)element.GetAttribute("value");
        }

        /// <summary>
        /// Given an html form element's unique identifier,
        /// this method retrieves the current value of that element.
        /// </summary>
        /// <param name="document">The web document to search for the specified element.</param>
        /// <param name="tag">The unique identifier to search the document for.</param>
        /// <param name="isFormField">True if the element is a form field, false if the element is plain html.</param>
        /// <returns>The text value of the element.</returns>
        public static string GetValueByTag(this IHtmlDocument document, string tag, bool isFormField)
        {
            string value = null;
            IHtmlElement element;

            // A form field is looked up by id and a missing one throws. Plain html is looked up by
            // tag name, and its first match's inner HTML is returned.
            if (isFormField)
            {
                if ((element = document.GetElementById(tag)) != null)
                {
                    value = element.GetValue();
                }
                else 
                {
					throw new WebSettingException(string.Format("Form field with id '{0}' not found in document '{1}'", tag, document.Title));
                }
            }
            else
            {
                IHtmlElementCollection col = document.GetElementsByTagName(tag);
                // A null collection returns null rather than throwing.
                if (col != null)
                {
                    if ((element = col.First) != null)
                    {
                        value = element.InnerHtml;
                    }
                    else
                    {
                        throw new WebSettingException(string.Format("Tag with id '{0}' not found in document '{1}'",
                            tag, document.Url));
                    }
                }
            }

            return value;
        }

        /// <summary>
        /// Given a select html element's unique identifier,
        /// this method returns the a '|' delimited string of each option's value of that element.
        /// </summary>
        /// <param name="document">The web document to search for the specified element.</param>
        /// <param name="tag">The unique identifier to search the document for.</param>
        /// <returns>The text value of the element.</returns>
        public static string GetSelectOptionListByTag(this IHtmlDocument document, string tag)
        {
            string value = null;
            // Returns null if no element has this id or the element is not a select.
            IHtmlSelectElement element = document.GetElementById(tag)?.AsSelectElement;

            // Added check for combo box.
            if (element != null)
            {
                List<string> optionValues = new List<string>();
                foreach (IHtmlElement opt in element.Options)
                {
                    optionValues.Add((string)opt.GetAttribute("value"));
                }

                // Example: options "a", "b", "c" give "a|b|c". A missing value attribute gives an
                // empty slot.
                value = string.Join("|", optionValues.ToArray());
            }

            return value;
        }

        /// <summary>
        /// Given a field name and an embedded web server document,
        /// this method returns the FORM, if it exists, of that field in that document.
        /// </summary>
        /// <param name="document">A document to search for a specified FORM.</param>
        /// <param name="field">The <B>NAME</B> (not id) attribute of the form.</param>
        /// <returns>The form (if any) of the specified field on the provided document.</returns>
        public static IHtmlFormElement GetFormByFieldName(this IHtmlDocument document, string field)
        {
            IHtmlFormElement returnForm = null;

            // Returns the first form containing a field with this name, or null if none does.
            foreach (IHtmlFormElement form in document.Forms)
            {
                if (form.Item(field) != null)
                {
                    returnForm = form;
                    break;
                }
            }

            return returnForm;
        }
    }
}
