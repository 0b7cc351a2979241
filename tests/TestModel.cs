/*
 * Defines the entities, configuration, builder and repositories the tests drive, as a back end
 * would plug them into the base library. Entities carry Table and Column attributes naming graph
 * labels and relationship types. SizeSource supplies indicator values from the configuration.
 * ProductLocalizer over DictionaryLocalizer supplies translations, and DefaultProductModifier
 * fills empty results. Both repositories filter the same way, switching to the match strategy and
 * then filtering by country code. TestGraph opens a GraphClient on graph.json in the output
 * directory.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Localization;
using MiveNo.Data.Access.Base;
using MiveNo.Data.Access.Base.Filtering;
using MiveNo.Data.Access.Base.Filtering.Region;
using MiveNo.Data.Access.Base.Localization;
using MiveNo.Data.Access.Base.Modifiers;
using MiveNo.Data.Access.Base.QueryBuilders;
using MiveNo.Data.Access.Base.Repositories;
using Neo4jClient;

namespace MiveNo.Data.Access.Tests;

// The caller's side, as a back end writes it: entities, a configuration, a builder, repositories.
[Table("CountryCode")]
public class CountryCode : INamed
{
    public string name { get; set; }

    /// <summary>
    /// The relationship type between a country code and its products; the tests show it written as
    /// countryCode-[:AVAILABLE_IN]-&gt;product.
    /// </summary>
    [Column("AVAILABLE_IN")]
    public ICollection<Product> Products { get; set; }
}

[Table("Product")]
[PartiallyTranslate]
public class Product : RegularSortableEntity<string>, ITranslatableById
{
    /// <summary>
    /// Label is the translated property. It is stored under the graph property "label", and for
    /// chair the tests expect "Stuhl".
    /// </summary>
    [Translate]
    [Neo4jProperty(PropertyName = "label")]
    public string Label { get; set; }

    [Column("MADE_OF")]
    public ICollection<Material> Materials { get; set; }
}

[Table("Size")]
public class Size : IIndicator
{
    /// <summary>
    /// The indicator value compared with the configured number, which the query writes as
    /// size.value = 2 when Size is 2.
    /// </summary>
    public int value { get; set; }

    [Column("FITS")]
    public ICollection<Product> Products { get; set; }
}

[Table("Material")]
public class Material : INodeContextImplementation<ITestConfiguration>
{
    /// <summary>
    /// Written as $materialType when a Material dependency asks for its context condition.
    /// </summary>
    public string OperatingTypeName => "colour";

    /// <summary>
    /// Reads Region, not RegionToImpersonate, so the tests' builders always give "de-DE" here.
    /// </summary>
    public string GenerateValue(ITestConfiguration configuration) => configuration.Region;
}

public interface ITestConfiguration : IRegionalConfiguration
{
    int Size { get; }
}

public class TestConfiguration : ITestConfiguration
{
    public string Region { get; set; }
    public string RegionToImpersonate { get; set; }
    public int Size { get; set; }
}

public class SizeSource : BaseFilteringValuesSource<ITestConfiguration>
{
    public SizeSource()
    {
        // Maps each indicator type to the configuration value it is filtered by.
        MappingExpressions = new() { [typeof(Size)] = configuration => configuration.Size };
    }
}

public class ProductBuilder : BaseRegionalFilterableQueryBuilder<Product, Product, ITestConfiguration, CountryCode>
{
    public ProductBuilder(IDatabaseClient client, Dictionary<Type, Func<string, string>> impersonations = null,
        IRegionInheritance regionInheritance = null)
        : base(client, new SizeSource(), typeof(Product), typeof(Product), impersonations, regionInheritance)
    {
    }

    protected override void InitQuery()
    {
        // The starting MATCH that every query, and every ResetQuery, begins from.
        Query = Query.Match("(product:Product)");
    }
}

public class DefaultProductModifier : AbstractEmptyCollectionModifier<Product, ITestConfiguration>
{
    /// <summary>
    /// The option handed out when a region has no items, as the FR case in the repository test
    /// shows.
    /// </summary>
    protected override Product GetDefaultOption() => new() { value = "none", name = "None" };
}

public class ProductLocalizer : Localizer<Product>
{
    public ProductLocalizer(IStringLocalizer<ILocalizationResource> localizer) : base(localizer)
    {
    }
}

/// <summary>
/// Translations from a dictionary; a missing key gives the key itself, as a resource localizer does.
/// </summary>
public class DictionaryLocalizer : IStringLocalizer<ILocalizationResource>
{
    private readonly Dictionary<string, string> _translations;

    public DictionaryLocalizer(Dictionary<string, string> translations) => _translations = translations;

    /// <summary>
    /// A missing key returns the key itself with resourceNotFound set.
    /// </summary>
    public LocalizedString this[string name] =>
        _translations.TryGetValue(name, out var value) ? new(name, value) : new(name, name, true);

    /// <summary>
    /// Format arguments are ignored and only the plain lookup is done.
    /// </summary>
    public LocalizedString this[string name, params object[] arguments] => this[name];

    public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures) =>
        _translations.Select(t => new LocalizedString(t.Key, t.Value));
}

public class ProductRepository : BaseRepository<Product, ProductBuilder, ITestConfiguration>
{
    public ProductRepository(ProductBuilder builder, IMemoryCache cache)
        : base(builder, new ProductLocalizer(new DictionaryLocalizer(new() { ["product.label.chair"] = "Stuhl" })),
            new DefaultProductModifier(), cache)
    {
    }

    protected override void ApplyFiltering()
    {
        // The strategy is switched before the country filter, so the country condition is written
        // as a MATCH.
        Builder.ChangeFilterStrategy(RelationFilterType.MatchFilter);
        Builder.FilterByCountryCode();
    }
}

public class ProductProxyRepository : BaseProxyRepository<Product, Product, ProductBuilder, ITestConfiguration>
{
    public ProductProxyRepository(ProductBuilder builder, IMemoryCache cache) : base(builder, cache)
    {
    }

    protected override void ApplyFiltering()
    {
        Builder.ChangeFilterStrategy(RelationFilterType.MatchFilter);
        Builder.FilterByCountryCode();
    }
}

public static class TestGraph
{
    /// <summary>
    /// graph.json is resolved against the output directory, so the file must be copied there with
    /// the build.
    /// </summary>
    public static GraphClient CreateClient() =>
        new(new Uri(Path.Combine(AppContext.BaseDirectory, "graph.json")));

    public static Neo4jDatabaseClient Connect() => new(CreateClient());

    /// <summary>
    /// Awaits the repository call and keeps just each item's value, so the tests can compare plain
    /// string lists.
    /// </summary>
    public static async Task<List<string>> Values(this Task<IEnumerable<Product>> products) =>
        (await products).Select(p => p.value).ToList();
}
