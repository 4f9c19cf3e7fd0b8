/*
 * Character constants: a dot separator and a pipe list separator.
 */
namespace GalneVex
{
    public static class XmlRestConstants
    {
        public const char DotSeperator = '.';
        public const char ListSeparator = '|';
    }
}
