/*
 * Appends a call to the APOC kernel-monitor procedure to the base query. The result is not stored
 * in Query, so every call starts from the same query.
 */
using Neo4jClient.Cypher;

namespace MiveNo.Data.Access.Base.QueryBuilders;

public class GeneralQueryBuilder : BaseQueryBuilder, IGeneralQueryBuilder
{
    public GeneralQueryBuilder(IDatabaseClient client) : base(client)
    {
    }

    public ICypherFluentQuery CallApocMonitorKernel()
    {
        return Query.Call("apoc.monitor.kernel()");
    }
}
