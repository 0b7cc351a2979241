/*
 * Adds an int overload that turns the identifier into text and forwards it to the
 * AddElementIdentifier overload taking a string.
 */
using System.Collections.Generic;

namespace MiveNo.Data.Access;

public static partial class IIdentifiableListExtensions
{
    public static IEnumerable<T> AddElementIdentifier<T>(this IEnumerable<T> list, int identifier) where T : IValue
    {
        return AddElementIdentifier(list, identifier.ToString());
    }
}
