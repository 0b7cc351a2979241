/*
 * Takes a sequence of nodes and returns their translated sequence.
 */
using System.Collections.Generic;

namespace MiveNo.Data.Access.Base.Localization
{
    public interface ILocalizer<T>
    {
        IEnumerable<T> Translate(IEnumerable<T> nodes);
    }
}
