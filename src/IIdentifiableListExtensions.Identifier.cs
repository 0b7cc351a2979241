using System.Collections.Generic;
using System.Linq;

namespace MiveNo.Data.Access;

public static partial class IIdentifiableListExtensions
{
    /// <summary>
    /// Appends "__" and the identifier to each element's value ("Name" becomes "Name__3"), the form
    /// that RemoveElementIdentifier takes off again.
    /// </summary>
    public static IEnumerable<T> AddElementIdentifier<T>(this IEnumerable<T> list, string identifier) where T : IValue
    {
        return list.Select(element =>
        {
            element.value = $"{element.value}__{identifier}";
            return element;
        }).ToList();
    }
}
