using Neo4jClient;
using Neo4jClient.Cypher;
using Neo4jClient.DataAnnotations.Cypher;

namespace MiveNo.Data.Access.Base.QueryBuilders
{
    public static class CypherFluentQueryExtensions
    {
        /// <summary>
        /// The relationship pattern between the nodes of TIn and TOut, from their annotations.
        /// </summary>
        public static IPatternedPath<TIn, TOut> Pattern<TIn, TOut>(
            this ICypherFluentQuery query,
            string start,
            string end,
            RelationshipDirection direction)
        {
            return new PathBuilder(query).Pattern<TIn, TOut>(start, end, direction);
        }
    }
}
