/*
 * Returns the given collection unchanged, or a new empty list when it is null, so overrides can
 * rely on a non-null collection.
 */
using System.Collections.Generic;

namespace MiveNo.Data.Access.Base.Modifiers;

public abstract class AbstractCollectionModifier<T, TConfiguration> : ICollectionResultModifier<T, TConfiguration>
    where TConfiguration : IConfiguration
{
    public virtual ICollection<T> ModifyResult(
        ICollection<T> result,
        TConfiguration configuration)
    {
        result ??= new List<T>();

        return result;
    }
}
