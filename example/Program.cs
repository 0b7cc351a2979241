// The one short example: a caller's entities, configuration, builder and repository over the graph
// in graph.json. Usage: dotnet run --project example -- REGION [GRAPH_FILE]
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;
using MiveNo.Data.Access;
using MiveNo.Data.Access.Base;
using MiveNo.Data.Access.Base.Filtering.Region;
using MiveNo.Data.Access.Base.QueryBuilders;
using MiveNo.Data.Access.Base.Repositories;
using MiveNo.Data.Access.Database;
using Neo4jClient;

// The region comes from the first argument, else DE; the graph file comes from the second, else
// graph.json beside the built program.
var region = args.Length > 0 ? args[0] : "DE";
var graphFile = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "graph.json");

// The GraphClient is opened with the graph file's full path as its Uri, and the client is disposed
// when the program ends.
using var client = new Neo4jDatabaseClient(new GraphClient(new Uri(Path.GetFullPath(graphFile))));
var builder = new ProductBuilder(client);
// Region and RegionToImpersonate are both set to the same region.
var products = await new ProductRepository(builder)
    .GetAllAsync(new ShopConfiguration { Region = region, RegionToImpersonate = region });

// This prints the text of the builder's query after the repository has used it, with each
// parameter written in as a literal.
Console.WriteLine(builder.Build().Query.DebugQueryText);
Console.WriteLine();
foreach (var product in products)
{
    Console.WriteLine($"{product.value}: {product.name}");
}

// The health check goes through its own general repository and query builder on the same client,
// and it is passed no context.
var health = await new Neo4jHealthCheck(new GeneralRepository(new GeneralQueryBuilder(client)))
    .CheckHealthAsync(null);
Console.WriteLine();
Console.WriteLine($"Health: {health.Status}");

[Table("Product")]
public class Product : RegularSortableEntity<string>
{
}

[Table("CountryCode")]
public class CountryCode : INamed
{
    public string name { get; set; }

    [Column("AVAILABLE_IN")]
    public ICollection<Product> Products { get; set; }
}

public interface IShopConfiguration : IRegionalConfiguration
{
}

public class ShopConfiguration : IShopConfiguration
{
    public string Region { get; set; }
    public string RegionToImpersonate { get; set; }
}

public class ProductBuilder : BaseRegionalFilterableQueryBuilder<Product, Product, IShopConfiguration, CountryCode>
{
    public ProductBuilder(IDatabaseClient client) : base(client, null, typeof(Product), typeof(Product), null)
    {
    }

    protected override void InitQuery()
    {
        // Every query this builder makes begins by matching Product nodes under the alias product.
        Query = Query.Match("(product:Product)");
    }
}

public class ProductRepository : BaseRepository<Product, ProductBuilder, IShopConfiguration>
{
    public ProductRepository(ProductBuilder builder) : base(builder)
    {
    }

    protected override void ApplyFiltering()
    {
        // MatchFilter turns relation filters into MATCH patterns rather than AND conditions, and
        // it is chosen before the country filter is added.
        Builder.ChangeFilterStrategy(RelationFilterType.MatchFilter);
        Builder.FilterByCountryCode();
    }
}
