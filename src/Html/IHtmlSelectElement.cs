using System.Collections.Generic;

namespace GalneVex.Html
{
    /// <summary>
    /// Represents an html select element.
    /// </summary>
    public interface IHtmlSelectElement
    {
        /// <summary>
        /// The element's tag name.
        /// </summary>
        string Name { get; }

        IEnumerable<IHtmlElement> Options { get; }
    }
}
