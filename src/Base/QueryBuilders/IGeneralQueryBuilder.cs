/*
 * A resettable query builder with one extra method returning a Cypher query.
 */
using Neo4jClient.Cypher;

namespace MiveNo.Data.Access.Base.QueryBuilders
{
    public interface IGeneralQueryBuilder : IQueryBuilder
    {
        ICypherFluentQuery CallApocMonitorKernel();
    }
}
