/*
 * Runs the database client, the two repositories with their memory cache, the health check and the
 * relation code generator against the test graph. The repository tests give each repository a
 * fresh MemoryCache and read cache.Count after each call to see whether a result was stored or
 * reused. The client test wraps the graph client to count connects, then disposes it to check that
 * queries stop working.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using MiveNo.Data.Access.Base.QueryBuilders;
using MiveNo.Data.Access.Base.Repositories;
using MiveNo.Data.Access.Database;
using Neo4jClient;
using Xunit;

namespace MiveNo.Data.Access.Tests;

public class RepositoryTests
{
    /// <summary>
    /// Region and RegionToImpersonate are given the same value, so impersonation plays no part
    /// unless a test sets them apart. Size defaults to 0.
    /// </summary>
    private static TestConfiguration Region(string region, int size = 0) =>
        new() { Region = region, RegionToImpersonate = region, Size = size };

    [Fact]
    public async Task DatabaseClientConnectsOnceAndRunsQueriesUntilDisposed()
    {
        // The handler adds 1 only when the proxied call is ConnectAsync, so connects counts
        // connection attempts across all the queries.
        var connects = 0;
        var graphClient = DispatchProxy<IGraphClient>.Create(TestGraph.CreateClient(),
            (method, _) => connects += method.Name == nameof(IGraphClient.ConnectAsync) ? 1 : 0);
        var client = new Neo4jDatabaseClient(graphClient);

        // The Where lambda reads Label, which carries a Neo4jProperty attribute, and the query is
        // built through AnnotationsQuery.
        var names = await client.AnnotationsQuery.Match("(product:Product)")
            .Where((Product product) => product.Label == "chair-label")
            .ReturnDistinct<string>("product.name").ResultsAsync;
        var countries = await client.DirectQuery.Match("(countryCode:CountryCode)")
            .ReturnDistinct<string>("countryCode.name").OrderBy("countryCode.name").ResultsAsync;

        Assert.Equal(new[] { "Chair" }, names);
        Assert.Equal(new[] { "AT", "DE", "FR" }, countries);
        // Two queries on the same client still give a single connect.
        Assert.Equal(1, connects);

        // A query built before Dispose fails when it runs afterwards. Reaching DirectQuery after
        // Dispose throws an exception whose base is ObjectDisposedException.
        var query = client.DirectQuery.Match("(product:Product)").ReturnDistinct<string>("product.name");
        client.Dispose();
        await Assert.ThrowsAnyAsync<InvalidOperationException>(() => query.ResultsAsync);
        Assert.IsType<ObjectDisposedException>(Assert.ThrowsAny<Exception>(() => client.DirectQuery).GetBaseException());
    }

    [Fact]
    public async Task GetAllAsyncReturnsTheRegionsItemsSortedFilteredModifiedTranslatedAndCached()
    {
        var cache = new MemoryCache(new MemoryCacheOptions());
        var repository = new ProductRepository(new ProductBuilder(TestGraph.Connect()), cache);

        var products = (await repository.GetAllAsync(Region("DE"))).ToList();
        // "table" comes before "chair", so the items come back sorted. Chair's label "Stuhl" comes
        // from the localizer's dictionary entry.
        Assert.Equal(new[] { "table", "chair" }, products.Select(p => p.value));
        Assert.Equal(new[] { null, "Stuhl" }, products.Select(p => p.Label));
        // The second call still yields "Table", so a change to a returned item must not reach the
        // cached result. That second call also adds no cache entry.
        products[0].name = "changed";

        Assert.Equal("Table", (await repository.GetAllAsync(Region("DE"))).First().name);
        Assert.Equal(1, cache.Count);
        Assert.Equal(new[] { "lamp" }, await repository.GetAllAsync(Region("AT")).Values());
        Assert.Equal(2, cache.Count);
        // FR has no items, so the empty result is replaced by DefaultProductModifier's "none"
        // option.
        Assert.Equal(new[] { "none" }, await repository.GetAllAsync(Region("FR")).Values());
        Assert.Equal("table", (await repository.GetSingleAsync(Region("DE"))).value);
    }

    [Fact]
    public async Task ProxyRepositoryReusesResultsForConfigurationsThatAgreeOnTheValuesRead()
    {
        var cache = new MemoryCache(new MemoryCacheOptions());
        var repository = new ProductProxyRepository(new ProductBuilder(TestGraph.Connect()), cache);

        // Size differs between these DE calls (1, then 2) while the entry count stays the same.
        // The proxy reuses the stored result when the configuration values its filtering reads
        // agree.
        Assert.Equal(new[] { "table", "chair" }, await repository.GetAllAsync(Region("DE", 1)).Values());
        var entries = cache.Count;
        Assert.Equal("table", (await repository.GetSingleAsync(Region("DE", 2))).value);
        Assert.Equal(entries, cache.Count);

        Assert.Equal(new[] { "lamp" }, await repository.GetAllAsync(Region("AT", 1)).Values());
        Assert.Equal(entries + 1, cache.Count);

        // Another instance that reads Region too adds a getter set; a dictionary already read stays as it was.
        var read = cache.Get<MethodInfoDictionary>("D#" + nameof(ProductProxyRepository));
        var impersonating = new ProductProxyRepository(
            new ProductBuilder(TestGraph.Connect(), new() { [typeof(Product)] = region => region }), cache);
        // With impersonation on Product, the country is taken from Region "de-AT", giving "lamp",
        // even though RegionToImpersonate is "FR".
        Assert.Equal(new[] { "lamp" }, await impersonating.GetAllAsync(new TestConfiguration { Region = "de-AT", RegionToImpersonate = "FR" }).Values());
        // The dictionary fetched earlier still has one entry, while the cache now holds a new one
        // with two.
        Assert.Single(read);
        Assert.Equal(2, cache.Get<MethodInfoDictionary>("D#" + nameof(ProductProxyRepository)).Count);
    }

    [Fact]
    public async Task HealthCheckIsHealthyOnAConnectedClientAndUnhealthyOnceDisposed()
    {
        var client = TestGraph.Connect();
        var check = new Neo4jHealthCheck(new GeneralRepository(new GeneralQueryBuilder(client)));

        // The check runs a query through GeneralRepository and accepts a null context. After the
        // client is disposed, it reports Unhealthy instead of throwing.
        Assert.Equal(HealthStatus.Healthy, (await check.CheckHealthAsync(null)).Status);
        client.Dispose();
        Assert.Equal(HealthStatus.Unhealthy, (await check.CheckHealthAsync(null)).Status);
    }

    [Fact]
    public async Task RelationBuilderWritesRelationsOfTheGraphForAnnotatedClasses()
    {
        // The generated file's content gets relation properties named from start type, end type
        // and an index, with Column and InverseProperty attributes. The two lists report graph
        // labels that have no class, and classes that have no graph label.
        var info = await Neo4jRelationBuilder.Generate(typeof(Product).Assembly, TestGraph.Connect());

        Assert.Contains("[Column(\"AVAILABLE_IN\")]", info.FileContent);
        Assert.Contains("public ICollection<Product> CountryCode_Product_Collection0 { get; set; }", info.FileContent);
        Assert.Contains("[InverseProperty(\"Size_Product_Collection0\")]", info.FileContent);
        Assert.Equal(new[] { "Supplier" }, info.NodesWithoutEntities);
        Assert.Equal(new[] { "[Material]  Material", "[Variant]  Variant" }, info.EntitiesWithoutNodes);
    }
}
