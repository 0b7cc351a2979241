using System.Collections.Generic;
using System.Linq;

namespace MiveNo.Data.Access.Base.Modifiers;

/// <summary>
///     Base modifier with implemented checking for empty result. Provides abstract method GetDefaultOption which must
///     return new instance of node for empty result.
/// </summary>
public abstract class AbstractEmptyCollectionModifier<T, TConfiguration> :
    AbstractCollectionModifier<T, TConfiguration>
    where TConfiguration : IConfiguration
{
    /// <summary>
    /// Must return a new node each time, because it is added to the returned collection.
    /// </summary>
    protected abstract T GetDefaultOption();

    public override ICollection<T> ModifyResult(
        ICollection<T> result,
        TConfiguration configuration)
    {
        result = base.ModifyResult(result, configuration);

        return AddDefaultOptionWhenCollectionIsEmpty(result, configuration);
    }

    /// <summary>
    /// A new list is returned and the input collection is left unchanged, so callers must use the
    /// return value.
    /// </summary>
    protected virtual ICollection<T> AddDefaultOptionWhenCollectionIsEmpty(
        ICollection<T> result,
        TConfiguration configuration)
    {
        if (!result.Any())
        {
            // The result is empty here, so the new list holds the default option only.
            return result.Prepend(GetDefaultOption()).ToList();
        }

        return result;
    }
}
