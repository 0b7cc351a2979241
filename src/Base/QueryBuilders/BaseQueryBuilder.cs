/*
 * Holds the database client and the Cypher query that builders extend, starting from the client's
 * annotations query. ResetQuery discards everything built so far and starts over from that same
 * starting point.
 */
using Neo4jClient;
using Neo4jClient.Cypher;
using Neo4jClient.DataAnnotations;
using Neo4jClient.DataAnnotations.Cypher;

namespace MiveNo.Data.Access.Base.QueryBuilders
{
    public abstract class BaseQueryBuilder : IQueryBuilder
    {
        protected readonly IDatabaseClient Client;

        protected ICypherFluentQuery Query;

        protected BaseQueryBuilder(IDatabaseClient client)
        {
            Client = client;
            Query = Client.AnnotationsQuery.Read;
        }

        public virtual ICypherFluentQuery ResetQuery()
        {
            Query = Client.AnnotationsQuery.Read;

            return Query;
        }
    }
}
