using System.Collections.Generic;

namespace GalneVex.Html
{
    /// <summary>
    /// Represents an html form element.
    /// </summary>
    public interface IHtmlFormElement
    {
        string Action { get; }

        IEnumerable<IHtmlElement> Elements { get; }

        /// <summary>
        /// Returns null when no field has that id or name.
        /// </summary>
        object Item(string fieldName);

        string Name { get; }
    }
}
