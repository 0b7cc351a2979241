/*
 * Turns an enum value into display text, using the first Description attribute on its field, or
 * the value's own name when there is none.
 */
using System.ComponentModel;
using static System.Enum;

namespace MiveNo.Data.Access;

public static class EnumExtensions
{
    public static string GetEnumDescription<T>(T value)
    {
        var attributes = (DescriptionAttribute[]) value
            .GetType()
            .GetField(value.ToString())
            .GetCustomAttributes(typeof(DescriptionAttribute), false);

        // Example: a member declared without Description yields its name unchanged.
        return attributes.Length == 0
            ? value.ToString()
            : attributes[0].Description;
    }
}
