/*
 * Narrows IResultModifier to results that are collections of T, for one configuration type.
 */
using System.Collections.Generic;

namespace MiveNo.Data.Access.Base.Modifiers
{
    public interface ICollectionResultModifier<T, in TConfiguration> : IResultModifier<ICollection<T>, TConfiguration>
        where TConfiguration : IConfiguration
    {
    }
}
