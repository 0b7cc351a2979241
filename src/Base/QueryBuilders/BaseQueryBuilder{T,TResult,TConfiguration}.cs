/*
 * Generic query builder that names the internal and result nodes, runs InitQuery at construction
 * and again on every reset, and returns distinct result nodes in sortOrder order. Configuration
 * starts unset and must be supplied through SetConfiguration before anything reads it;
 * CheckIfConfigurationSet enforces this. The two BuildBasic helpers default node names to the
 * camel-cased type names, and GetFilteringPath renders a relation pattern as text.
 */
using System;
using Neo4jClient;
using Neo4jClient.Cypher;
using Neo4jClient.DataAnnotations;
using Neo4jClient.DataAnnotations.Cypher;

namespace MiveNo.Data.Access.Base.QueryBuilders
{
    /// <inheritdoc cref="IQueryBuilder{T, TResult, TConfiguration}" />
    /// <summary>
    ///     Manage neo4j database cypher queries.
    /// </summary>
    /// <typeparam name="T">Node in query. This name must be same as graph node name.</typeparam>
    /// <typeparam name="TResult">
    ///     Result node in query. This name will be used to query all fields of the node
    ///     {yourListAlias.*}.
    ///     Can be same as T.
    /// </typeparam>
    /// <typeparam name="TConfiguration">The type of query builder configuration.</typeparam>
    public abstract partial class BaseQueryBuilder<T, TResult, TConfiguration> : BaseQueryBuilder,
        IQueryBuilder<T, TResult, TConfiguration>
        where TConfiguration : IConfiguration
    {
        protected readonly string InternalNodeName;
        protected readonly string ResultNodeName;

        /// <summary>
        ///     Gets the configuration.
        /// </summary>
        /// <value>
        ///     The configuration.
        /// </value>
        public TConfiguration Configuration { get; private set; }

        /// <summary>
        /// A null type gives a null name, and the other constructor then falls back to the name of
        /// T or TResult.
        /// </summary>
        protected BaseQueryBuilder(
            IDatabaseClient client,
            Type internalNodeType,
            Type resultNodeType)
            : this(
                client,
                internalNodeType?.Name.ToCamelCase(),
                resultNodeType?.Name.ToCamelCase())
        {
        }

        protected BaseQueryBuilder(
            IDatabaseClient client,
            string internalNodeName = null,
            string resultNodeName = null)
            : base(client)
        {
            // For T OfferNode with no name given, the node is called "offerNode". Queries and
            // Build use these names as Cypher identifiers.
            InternalNodeName = internalNodeName ?? typeof(T).Name.ToCamelCase();
            ResultNodeName = resultNodeName ?? typeof(TResult).Name.ToCamelCase();

            // Runs after both names are set, so InitQuery can use them.
            InitQuery();
        }

        public override ICypherFluentQuery ResetQuery()
        {
            // The base call replaces Query with a fresh query, and InitQuery then applies this
            // builder's starting clauses again.
            base.ResetQuery();

            InitQuery();

            return Query;
        }

        protected void BuildBasicQuery<TIn, TOut>(
            RelationshipDirection direction = RelationshipDirection.Outgoing,
            RelationFilterType relationFilterType = RelationFilterType.WhereFilter)
        {
            BuildBasicQuery<TIn, TOut>(
                typeof(TIn).Name.ToCamelCase(),
                typeof(TOut).Name.ToCamelCase(),
                direction,
                relationFilterType);
        }

        protected void BuildBasicRelationQuery<TFirstIn, TSecondIn, TJoint>(
            RelationshipDirection firstJointRelationshipDirection = RelationshipDirection.Outgoing,
            RelationshipDirection secondJointRelationshipDirection = RelationshipDirection.Outgoing,
            RelationFilterType relationFilterType = RelationFilterType.WhereFilter)
        {
            BuildBasicRelationQuery<TFirstIn, TSecondIn, TJoint>(
                typeof(TFirstIn).Name.ToCamelCase(),
                typeof(TSecondIn).Name.ToCamelCase(),
                typeof(TJoint).Name.ToCamelCase(),
                firstJointRelationshipDirection,
                secondJointRelationshipDirection,
                relationFilterType);
        }

        public virtual void SetConfiguration(TConfiguration configuration)
        {
            Configuration = configuration;
        }

        public virtual ICypherFluentQuery<TResult> Build()
        {
            // For ResultNodeName "offer" this returns DISTINCT offer ordered by offer.sortOrder,
            // so the result node needs that property for a meaningful order.
            return Query.ReturnDistinct<TResult>(ResultNodeName)
                .OrderBy($"{ResultNodeName}.sortOrder");
        }

        protected void CheckIfConfigurationSet()
        {
            if (Configuration == null)
            {
                throw new ArgumentNullException(
                    "configuration",
                    "Configuration object is not set. Please run SetConfiguration method first");
            }
        }

        protected string GetFilteringPath<TIn, TOut>(
            string start,
            string end,
            RelationshipDirection relationshipDirection)
        {
            // The pattern is built from Query but not assigned back, so Query is left unchanged
            // and only its text is returned.
            return Query.Pattern<TIn, TOut>(start, end, relationshipDirection).Pattern.ToString();
        }
    }
}
