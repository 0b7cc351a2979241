/*
 * Checks the Cypher text and parameters that ProductBuilder writes for chains of filter calls.
 * Every builder comes from CreateBuilder and runs against the file-backed test graph. Each test
 * builds the query, then compares QueryText (which uses $p0-style placeholders) or DebugQueryText
 * (which inlines the values), and sometimes the QueryParameters values. The region handed to
 * CreateBuilder only sets RegionToImpersonate, while Region stays "de-DE", so a test can tell
 * which of the two a filter reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiveNo.Data.Access.Base.Filtering.Region;
using MiveNo.Data.Access.Base.QueryBuilders;
using Neo4jClient;
using Xunit;

namespace MiveNo.Data.Access.Tests;

public class QueryBuilderTests
{
    /// <summary>
    /// The expected text is joined with this, so the assertions rely on the builder separating
    /// clauses with the platform line break.
    /// </summary>
    private static readonly string NewLine = Environment.NewLine;

    /// <summary>
    /// Region is fixed at "de-DE" and Size at 2. Only RegionToImpersonate varies with the argument,
    /// and Size 2 is what the indicator test expects to see written as size.value = 2.
    /// </summary>
    private static ProductBuilder CreateBuilder(string region, Dictionary<Type, Func<string, string>> impersonations = null,
        IRegionInheritance regionInheritance = null)
    {
        var builder = new ProductBuilder(TestGraph.Connect(), impersonations, regionInheritance);
        builder.SetConfiguration(new TestConfiguration { Region = "de-DE", RegionToImpersonate = region, Size = 2 });

        return builder;
    }

    /// <summary>
    /// For any region this returns "DE" plus the virtual region. The inheritance test expects the
    /// virtual region to be dropped and the asked region put first.
    /// </summary>
    private class Inheritance : IRegionInheritance
    {
        public string[] GetDependencies(string region) => new[] { "DE", IRegionInheritance.VirtualRegion };
    }

    [Fact]
    public void FilterByDependencyWritesWhereConditionsThenMatchesByStrategy()
    {
        var builder = CreateBuilder("DE");
        builder.ResetQuery();
        // Under the default where strategy, the lambda becomes the WHERE line with p0 = 0. The
        // dependency then adds its relationship pattern and its condition as AND lines, with !=
        // written as <>.
        builder.ApplyFilter<Product>(product => product.sortOrder > 0)
            .FilterByDependency<CountryCode, Product>(countryCode => countryCode.name != "FR");
        // This relation filter is applied before the strategy change, so it still becomes an AND
        // line. The joint call after the change becomes a MATCH through c, and Incoming turns the
        // first hop's arrow toward p.
        builder.ApplyRelationFilter<Size, Product>()
            .ChangeFilterStrategy(RelationFilterType.MatchFilter)
            .FilterByDependency<Product, Size, CountryCode>(start: "p", end: "s", joint: "c",
                firstJointRelationshipDirection: RelationshipDirection.Incoming)
            .MatchDependency<Material>();

        var query = builder.Build().Query;

        Assert.Equal(string.Join(NewLine,
            "MATCH (product:Product)",
            "WHERE (product.sortOrder > $p0)",
            "AND (countryCode:CountryCode)-[:AVAILABLE_IN]->(product:Product)",
            "AND (countryCode.name <> $p1)",
            "AND (size:Size)-[:FITS]->(product:Product)",
            "MATCH (p:Product)<-[:AVAILABLE_IN]-(c:CountryCode)-->(s:Size)",
            "MATCH (product:Product)-[:MADE_OF]->(material:Material)",
            "RETURN DISTINCT product",
            "ORDER BY product.sortOrder"), query.QueryText);
        // Parameters are numbered in the order the conditions were written: 0 from sortOrder > 0,
        // then "FR" from the name filter.
        Assert.Equal(new object[] { 0, "FR" }, query.QueryParameters.Values);
        // ResetQuery drops every filter and starts again from InitQuery's MATCH, so returning
        // right away gives only that line and the RETURN.
        Assert.StartsWith("MATCH (product:Product)" + NewLine + "RETURN", builder.ResetQuery().ReturnDistinct<Product>("product").Query.QueryText);
    }

    [Fact]
    public void FilterByIndicatorUsesTheValueMappedForTheConfiguration()
    {
        var builder = CreateBuilder("DE");
        // The 2 comes from SizeSource, which maps Size to configuration.Size, and CreateBuilder
        // sets that to 2.
        builder.ChangeFilterStrategy(RelationFilterType.MatchFilter).FilterByIndicator<Size>();

        Assert.Contains("MATCH (size:Size)-[:FITS]->(product:Product)" + NewLine + "WHERE (size.value = 2)",
            builder.Build().Query.DebugQueryText);
    }

    [Fact]
    public void NodeContextImplementationAddsItsTypeAndValueCondition()
    {
        var builder = CreateBuilder("DE");
        // Passing true adds Material's context condition. The type "colour" comes from
        // OperatingTypeName, and the value "de-DE" comes from GenerateValue, which reads Region
        // rather than the impersonated "DE".
        builder.ChangeFilterStrategy(RelationFilterType.MatchFilter).FilterByDependency<Material>(true);

        Assert.Contains("MATCH (product:Product)-[:MADE_OF]->(material:Material)" + NewLine +
                        "WHERE (material.type = $materialType AND material.value = $materialValue)", builder.Build().Query.QueryText);
        Assert.Equal(new object[] { "colour", "de-DE" }, builder.Build().Query.QueryParameters.Values);

        var whereStrategy = CreateBuilder("DE");
        // With a WHERE already open, the same condition joins as an AND line instead.
        whereStrategy.ApplyFilter<Product>(product => product.sortOrder > 0).FilterByDependency<Material>(true);
        Assert.Contains("AND (material.type = $materialType AND material.value = $materialValue)" + NewLine + "RETURN",
            whereStrategy.Build().Query.QueryText);

        var withoutContext = CreateBuilder("DE");
        withoutContext.ChangeFilterStrategy(RelationFilterType.MatchFilter).FilterByDependency<Material>();
        Assert.DoesNotContain("WHERE", withoutContext.Build().Query.QueryText);
    }

    [Fact]
    public void FilterByCountryCodeTakesTheImpersonatedRegionAsParameter()
    {
        // From RegionToImpersonate "de-AT" the filter takes "AT" and passes it as p0.
        var builder = CreateBuilder("de-AT");
        builder.FilterByCountryCode();
        Assert.Equal("AT", builder.Build().Query.QueryParameters["p0"]);
        Assert.Contains("AND (countryCode.name = \"AT\")", builder.Build().Query.DebugQueryText);

        // With an impersonation registered for Product, the parameter becomes "DE", the country of
        // Region "de-DE", instead of the impersonated one.
        var impersonated = CreateBuilder("de-AT", new() { [typeof(Product)] = region => region });
        impersonated.FilterByCountryCode();
        Assert.Equal("DE", impersonated.Build().Query.QueryParameters["p0"]);

        // With an empty region, neither filter writes any countryCode condition.
        var empty = CreateBuilder("");
        empty.FilterByCountryCode().FilterByRegionInheritance();
        Assert.DoesNotContain("countryCode", empty.Build().Query.QueryText);
    }

    [Fact]
    public void FilterByRegionInheritanceTakesTheRegionAndItsDependenciesButNoVirtualRegion()
    {
        // The asked region "AT" plus the dependency "DE" are passed as one list and matched with
        // IN.
        var builder = CreateBuilder("AT", regionInheritance: new Inheritance());
        builder.FilterByRegionInheritance();

        Assert.Contains("AND (countryCode.name IN $p0)", builder.Build().Query.QueryText);
        Assert.Equal(new[] { "AT", "DE" }, (IEnumerable<string>)builder.Build().Query.QueryParameters["p0"]);

        // Without an inheritance, the same call falls back to an equality on the single region.
        var withoutInheritance = CreateBuilder("AT");
        withoutInheritance.FilterByRegionInheritance();
        Assert.Contains("AND (countryCode.name = $p0)", withoutInheritance.Build().Query.QueryText);
    }

    [Fact]
    public void FilterOutNotSupportedItemsDropsTheNotSupportedId()
    {
        // The item whose value is "-1" counts as not supported and is removed; the other item's Id
        // is its value.
        var products = new[] { new Product { value = "-1" }, new Product { value = "chair" } };

        Assert.Equal(new[] { "chair" }, CreateBuilder("DE").FilterOutNotSupportedItems(products).Select(p => p.Id));
    }
}
