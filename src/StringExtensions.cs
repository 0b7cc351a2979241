/*
 * String helpers: one lower-cases the first character, the other strips everything from the first
 * "__" separator onward.
 */
using System.Linq;

namespace MiveNo.Data.Access;

public static class StringExtensions
{
    public static string ToCamelCase(this string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        // Past the empty check, this is the one-character case.
        if (value.Length <= 1)
        {
            return value.ToLowerInvariant();
        }

        return char.ToLowerInvariant(value[0]) + value.Substring(1);
    }

    public static string RemoveElementIdentifier(this string value)
    {
        if (value == null)
        {
            return null;
        }

        // Example: "name__3" yields "name"; text without "__" comes back whole.
        return value.Split("__").First();
    }
}
