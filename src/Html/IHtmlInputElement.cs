using System.Collections.Generic;

namespace GalneVex.Html
{
    /// <summary>
    /// Represents an html input element.
    /// </summary>
    public interface IHtmlInputElement
    {
        /// <summary>
        /// True when any checked attribute is present.
        /// </summary>
        bool Checked { get; set; }

        /// <summary>
        /// The inputs of every form that encloses this one.
        /// </summary>
        IEnumerable<IHtmlElement> Form { get; }

        string Name { get; }

        /// <summary>
        /// Null when no value attribute is present.
        /// </summary>
        string Value { get; set; }
    }
}
