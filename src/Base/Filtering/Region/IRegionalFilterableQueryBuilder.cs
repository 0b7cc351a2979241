using MiveNo.Data.Access.Base.QueryBuilders;
using System.Collections.Generic;

namespace MiveNo.Data.Access.Base.Filtering.Region
{
    /// <summary>
    /// Non-generic over the query so that result lists can be pruned after a query has run.
    /// </summary>
    public interface IBaseRegionalFilterableQueryBuilder<TResult>
    {
        /// <summary>
        /// ИД для не поддерживаемых регионов
        /// </summary>
        public string NotSupportedId { get; }

        /// <summary>
        /// Метод для удаления не поддерживаемых регионов
        /// </summary>
        IEnumerable<TResult> FilterOutNotSupportedItems(IEnumerable<TResult> collection);
    }

    /// <summary>
    /// Only regional configurations may use this builder, since country filtering needs a region.
    /// </summary>
    public interface IBaseRegionalFilterableQueryBuilder<T, TResult, TConfiguration> :
        IBaseFilterableQueryBuilder<T, TResult, TConfiguration>, IBaseRegionalFilterableQueryBuilder<TResult> where TConfiguration : IRegionalConfiguration
    {
        /// <summary>
        /// Выборка по регионам
        /// </summary>
        IBaseRegionalFilterableQueryBuilder<T, TResult, TConfiguration> FilterByCountryCode();

        /// <summary>
        /// Добавляет цепочку зависимых регионов
        /// </summary>
        IBaseRegionalFilterableQueryBuilder<T, TResult, TConfiguration> FilterByRegionInheritance();
    }

    /// <summary>
    /// Maps a region to the regions it depends on, for building inheritance chains.
    /// </summary>
    public interface IRegionInheritance
    {
        /// <summary>
        /// Shared constant; an interface const is reachable only as
        /// IRegionInheritance.VirtualRegion.
        /// </summary>
        const string VirtualRegion = "IX";
        string[] GetDependencies(string region);
    }
}
