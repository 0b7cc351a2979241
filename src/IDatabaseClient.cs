using Neo4jClient.Cypher;

namespace MiveNo.Data.Access;

/// <summary>
/// Gives access to query starting points on the graph database.
/// </summary>
public interface IDatabaseClient
{
    /// <summary>
    /// Method used when query contains annotations syntax. It also enables annotations features.
    /// Annotations from Neo4j.DataAnnotations library gives extension methods to convert C# Model class to graph specific query.
    /// </summary>
    ICypherFluentQuery AnnotationsQuery { get; }

    /// <summary>
    /// Method used when neo4j cypher query has not been yet implemented for annotations.
    /// </summary>
    ICypherFluentQuery DirectQuery { get; }
}
