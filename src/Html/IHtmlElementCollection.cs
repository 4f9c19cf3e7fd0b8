namespace GalneVex.Html
{
    /// <summary>
    /// Represents a collection of html elements.
    /// </summary>
    public interface IHtmlElementCollection
    {
        /// <summary>
        /// Null when the collection is empty.
        /// </summary>
        IHtmlElement First { get; }
    }
}
