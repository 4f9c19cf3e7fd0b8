/*
 * Hint key names; the text of SelectorVerifyValue is "SelectorGetValue", not its own name.
 */
namespace GalneVex
{
    public static class XmlRestHintNames
    {
        public const string ToHeader = "ToHeader";
        public const string SelectorName = "SelectorName";
        public const string SelectorValue = "SelectorValue";
        public const string SelectorVerifyValue = "SelectorGetValue";
    }
}
