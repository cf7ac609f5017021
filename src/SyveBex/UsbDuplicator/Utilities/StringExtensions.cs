/*
 * Wraps string.IsNullOrWhiteSpace as an extension, callable even on a null string.
 */
namespace SyveBex.UsbDuplicator.Utilities
{
    internal static class StringExtensions
    {
        internal static bool IsNullOrWhiteSpace(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }
    }
}
