/*
 * Element with attribute get and set, inner HTML and tag name, plus casts to select or input
 * views.
 */
namespace GalneVex.Html
{
    /// <summary>
    /// Represents an html element.
    /// </summary>
    public interface IHtmlElement
    {
        object GetAttribute(string attributeName);

        string InnerHtml { get; }

        void SetAttribute(string name, object value);

        string TagName { get; }

        IHtmlSelectElement AsSelectElement { get; }

        IHtmlInputElement AsHtmlInputElement { get; }
    }
}
