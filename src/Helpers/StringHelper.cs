/*
 * True only when the string has a non-whitespace character; null gives false.
 */
namespace Core.Helpers;

public static class StringHelper
{
    public static bool StringContainsText(this string str)
    {
        return !(string.IsNullOrEmpty(str) || string.IsNullOrWhiteSpace(str));
    }
}
