/*
 * Parsed HTML page: its root, forms, title and URL, with lookups by id or by tag name.
 */
using System.Collections.Generic;

namespace GalneVex.Html
{
    /// <summary>
    /// Represents an html document.
    /// </summary>
    public interface IHtmlDocument
    {
        IHtmlElement DocumentElement { get; }

        IEnumerable<IHtmlFormElement> Forms { get; }

        IHtmlElement GetElementById(string id);

        IHtmlElementCollection GetElementsByTagName(string tag);

        string Title { get; }

        string Url { get; set; }
    }
}
