using System;

namespace MiveNo.Data.Access;

/// <summary>
/// The name a property has on the graph's nodes and edges (read by Neo4jEntityResolver).
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public class Neo4jPropertyAttribute : Attribute
{
    public string PropertyName { get; set; }
}

/// <summary>
/// The name a property has in the JSON:API resource (read by Neo4jContractResolver).
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public class JsonApiContractAttribute : Attribute
{
    public string PropertyName { get; set; }
}
