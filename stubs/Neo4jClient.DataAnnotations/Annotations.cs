// Stand-in for Neo4jClient.DataAnnotations, which no registry here serves: annotations on the
// client, the entity resolver and the path builder, only the members this project calls.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Reflection;
using Neo4jClient.Cypher;
using Neo4jClient.DataAnnotations.Serialization;
using Newtonsoft.Json.Serialization;

namespace Neo4jClient.DataAnnotations
{
    /// <summary>
    /// The context that annotations are enabled with.
    /// </summary>
    public class AnnotationsContext
    {
    }

    public static class GraphClientExtensions
    {
        /// <summary>
        /// Names the client's properties through a new TResolver; returns the same client.
        /// </summary>
        public static IGraphClient WithAnnotations<TContext, TResolver>(this IGraphClient client)
            where TContext : AnnotationsContext
            where TResolver : EntityResolver, new()
        {
            client.JsonContractResolver = new TResolver();

            return client;
        }
    }
}

namespace Neo4jClient.DataAnnotations.Serialization
{
    public class EntityResolver : DefaultContractResolver
    {
    }
}

namespace Neo4jClient.DataAnnotations.Cypher
{
    public interface IPathBuilder
    {
    }

    public interface IPatternedPath<TA, TB>
    {
        string Pattern { get; }
    }

    public class PathBuilder : IPathBuilder
    {
        public PathBuilder(ICypherFluentQuery query)
        {
            Query = query;
        }

        public ICypherFluentQuery Query { get; }
    }

    public static class PathBuilderExtensions
    {
        /// <summary>
        /// (A:LabelA)-[:TYPE]->(B:LabelB): a label is the class's [Table] name, else its name; the
        /// type is the [Column] name of the navigation property that links the two classes.
        /// </summary>
        public static IPatternedPath<TA, TB> Pattern<TA, TB>(
            this IPathBuilder builder,
            string A,
            string B,
            RelationshipDirection dir)
        {
            var forward = GetRelationType(typeof(TA), typeof(TB));
            var type = forward ?? GetRelationType(typeof(TB), typeof(TA));
            var outgoing = dir == RelationshipDirection.Outgoing ||
                           dir == RelationshipDirection.Automatic && (forward != null || type == null);
            var relation = type == null ? "--" : $"-[:{type}]-";

            return new PatternedPath<TA, TB>(
                $"({A}:{GetLabel(typeof(TA))}){(outgoing ? "" : "<")}{relation}{(outgoing ? ">" : "")}({B}:{GetLabel(typeof(TB))})");
        }

        private static string GetLabel(Type type)
        {
            return type.GetCustomAttribute<TableAttribute>()?.Name ?? type.Name;
        }

        private static string GetRelationType(Type from, Type to)
        {
            return from.GetProperties()
                .Where(p => p.PropertyType == to || p.PropertyType.IsGenericType &&
                    typeof(IEnumerable<>).MakeGenericType(to).IsAssignableFrom(p.PropertyType))
                .Select(p => p.GetCustomAttribute<ColumnAttribute>()?.Name)
                .FirstOrDefault(name => name != null);
        }

        private class PatternedPath<TA, TB> : IPatternedPath<TA, TB>
        {
            public PatternedPath(string pattern)
            {
                Pattern = pattern;
            }

            public string Pattern { get; }
        }
    }
}
