/*
 * Layers the query builder contracts: IQueryBuilder only resets to a fresh Cypher query,
 * IBaseQueryBuilder adds a settable configuration, and IQueryBuilderResult builds a typed query;
 * the generic IQueryBuilder joins the last two.
 */
using Neo4jClient.Cypher;

namespace MiveNo.Data.Access.Base.QueryBuilders
{
    public interface IQueryBuilder
    {
        ICypherFluentQuery ResetQuery();
    }

    public interface IBaseQueryBuilder<T, TConfiguration>: IQueryBuilder
        where TConfiguration : IConfiguration
    {
        public TConfiguration Configuration { get; }

        public void SetConfiguration(TConfiguration configuration);
    }


    public interface IQueryBuilderResult<TResult>
    {
        ICypherFluentQuery<TResult> Build();
    }

    /// <summary>
    /// A builder for queries over T whose results are TResult.
    /// </summary>
    public interface IQueryBuilder<T, TResult, TConfiguration> : IBaseQueryBuilder<T, TConfiguration>,
        IQueryBuilderResult<TResult>
        where TConfiguration : IConfiguration
    {
    }
}
