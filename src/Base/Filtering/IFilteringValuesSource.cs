/*
 * Declares a source of integer filter values, read from a configuration and keyed by an indicator
 * type.
 */
using MiveNo.Data.Access.Base.QueryBuilders;

namespace MiveNo.Data.Access.Base.Filtering
{
    public interface IFilteringValuesSource<in TConfiguration> : IFilteringValuesSource
        where TConfiguration : IConfiguration
    {
        int GetFilteringValue<T>(TConfiguration configuration) where T : IIndicator;
    }
}
