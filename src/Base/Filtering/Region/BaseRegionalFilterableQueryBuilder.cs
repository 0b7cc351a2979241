/*
 * Narrows the inherited filterable query to the countries of the region being impersonated,
 * matching the TCountryCode node to T by its name. The region comes from the configuration, unless
 * a per-type impersonation function maps the configured region to another one. With a
 * region-inheritance source, the region's dependencies are also allowed; without one, or with no
 * region, it falls back to the single-country filter. That filter adds nothing when no region is
 * set. Results can also be stripped of items whose id marks them as not supported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JaldetiaConnect.Regions;

namespace MiveNo.Data.Access.Base.Filtering.Region
{
    public abstract class
        BaseRegionalFilterableQueryBuilder<T, TResult, TConfiguration, TCountryCode> :
            BaseFilterableQueryBuilder<T, TResult, TConfiguration>,
            IBaseRegionalFilterableQueryBuilder<T, TResult, TConfiguration>, IBaseRegionalFilterableQueryBuilder<TResult>
        where TConfiguration : IRegionalConfiguration
        where TCountryCode : INamed
    {
        private readonly IFilteringValuesSource _filteringValuesSource;
        /// <summary>
        /// Keyed by the builder's T. It stays null when the name-based constructor is used, and
        /// GetRegionToImpersonate checks for that.
        /// </summary>
        private readonly Dictionary<Type, Func<string, string>> _impersonations;

        public IRegionInheritance RegionInheritance { get; }

        protected BaseRegionalFilterableQueryBuilder(
            IDatabaseClient client,
            IFilteringValuesSource filteringValuesSource,
            Type internalNodeType,
            Type resultNodeType,
            Dictionary<Type, Func<string, string>> impersonations,
            IRegionInheritance regionInheritance = null)
            : base(client, filteringValuesSource, internalNodeType, resultNodeType)
        {
            _filteringValuesSource = filteringValuesSource;
            _impersonations = impersonations;
            RegionInheritance = regionInheritance;
        }

        protected BaseRegionalFilterableQueryBuilder(
            IDatabaseClient client,
            IFilteringValuesSource filteringValuesSource,
            IRegionInheritance regionInheritance = null,
            string internalNodeName = null,
            string resultNodeName = null)
            : base(client, filteringValuesSource, internalNodeName, resultNodeName)
        {
            _filteringValuesSource = filteringValuesSource;
            RegionInheritance = regionInheritance;
        }

        public IBaseRegionalFilterableQueryBuilder<T, TResult, TConfiguration> FilterByCountryCode()
        {
            // An empty or null region adds no clause at all, so the query is left unfiltered by
            // country.
            var regionToImpersonate = GetRegionToImpersonate();

            if (!string.IsNullOrEmpty(regionToImpersonate))
            {
                var country = Names.ToCountryCode(regionToImpersonate);

                // The start node is named "countryCode" and the end node takes T's camel-cased
                // name. The predicate goes through the current filter strategy like any other
                // dependency filter.
                FilterByDependency<TCountryCode, T>(
                    countryCode => countryCode.name == country,
                    "countryCode");
            }

            return this;
        }

        public IBaseRegionalFilterableQueryBuilder<T, TResult, TConfiguration> FilterByRegionInheritance()
        {
            var regionToImpersonate = GetRegionToImpersonate();

            if (RegionInheritance == null || string.IsNullOrEmpty(regionToImpersonate))
            {
                return FilterByCountryCode();
            }

            // The region and the regions it depends on; the virtual region has no country.
            var countries = RegionInheritance.GetDependencies(regionToImpersonate)
                .Prepend(regionToImpersonate)
                .Where(region => region != IRegionInheritance.VirtualRegion)
                .Select(Names.ToCountryCode)
                .Distinct()
                .ToList();

            // The predicate keeps T nodes linked to a country whose name is in the list.
            FilterByDependency<TCountryCode, T>(
                countryCode => countries.Contains(countryCode.name),
                "countryCode");

            return this;
        }

        private string GetRegionToImpersonate()
        {
            var regionToImpersonate = Configuration.RegionToImpersonate;

            // When an impersonation function exists for T, it takes the configured Region and its
            // result replaces RegionToImpersonate, even if that result is empty.
            if (_impersonations != null && _impersonations.TryGetValue(typeof(T), out var impersonation))
            {
                regionToImpersonate = impersonation(Configuration.Region);
            }

            return regionToImpersonate;
        }

        /// <summary>
        /// Gets the not supported identifier.
        /// This id is for identifying if post/get requests entity is not supported.
        /// </summary>
        public virtual string NotSupportedId => "-1";

        /// <summary>
        /// Applies only when TResult implements IIdentifiable. In that case a new list is built
        /// without items whose Id equals NotSupportedId. Otherwise the input is returned as is and
        /// is not enumerated.
        /// </summary>
        public IEnumerable<TResult> FilterOutNotSupportedItems(IEnumerable<TResult> collection)
        {
            if (typeof(IIdentifiable).IsAssignableFrom(typeof(TResult)))
            {
                return collection.Where(x => ((IIdentifiable)x).Id != NotSupportedId).ToList();
            }

            return collection;
        }
    }
}
