/*
 * Maps each indicator type to an expression that reads its int filter value from a configuration.
 * Derived classes must fill MappingExpressions.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace MiveNo.Data.Access.Base.Filtering
{
    public abstract class BaseFilteringValuesSource<TConfiguration> : IFilteringValuesSource<TConfiguration>
        where TConfiguration : IConfiguration
    {
        protected Dictionary<Type, Expression<Func<TConfiguration, int>>> MappingExpressions;

        public int GetFilteringValue<T>(TConfiguration configuration) where T : IIndicator
        {
            // An unmapped type throws KeyNotFoundException. The expression is compiled again on
            // every call.
            return MappingExpressions[typeof(T)].Compile()(configuration);
        }
    }
}
