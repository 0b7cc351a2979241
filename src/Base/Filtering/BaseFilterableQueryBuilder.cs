/*
 * Extends the base Cypher query builder with filters that chain onto the shared Query: plain WHERE
 * predicates, relation patterns between node types, and an indicator filter whose value is read
 * from the configuration. Every public method changes Query in place and returns the builder, so
 * calls chain and their order becomes the order of the clauses. The strategy set through
 * ChangeFilterStrategy decides whether later relation filters attach their predicates with AND to
 * an open WHERE or start a new WHERE. Nodes that carry a node-context implementation also get a
 * type-and-value condition bound as query parameters.
 */
using System;
using System.Linq.Expressions;
using Neo4jClient;
using MiveNo.Data.Access.Base.QueryBuilders;

namespace MiveNo.Data.Access.Base.Filtering
{
    public abstract class BaseFilterableQueryBuilder<T, TResult, TConfiguration> :
        BaseQueryBuilder<T, TResult, TConfiguration>,
        IBaseFilterableQueryBuilder<T, TResult, TConfiguration>
        where TConfiguration : IConfiguration
    {
        /// <summary>
        /// Read only by FilterByIndicator. The constructors that take no values source leave it
        /// null.
        /// </summary>
        private readonly IFilteringValuesSource _filteringValuesSource;
        /// <summary>
        /// Read when each relation filter is built, not stored with it. Changing it affects only
        /// the FilterByDependency calls that come after the change.
        /// </summary>
        private RelationFilterType _filterStrategy = RelationFilterType.WhereFilter;

        protected BaseFilterableQueryBuilder(
            IDatabaseClient client,
            Type internalNodeType,
            Type resultNodeType)
            : base(
                client,
                internalNodeType?.Name.ToCamelCase(),
                resultNodeType?.Name.ToCamelCase())
        {
        }

        protected BaseFilterableQueryBuilder(
            IDatabaseClient client,
            string internalNodeName = null,
            string resultNodeName = null)
            : base(client, internalNodeName, resultNodeName)
        {
        }

        protected BaseFilterableQueryBuilder(
            IDatabaseClient client,
            IFilteringValuesSource filteringValuesSource,
            Type internalNodeType,
            Type resultNodeType)
            : base(client, internalNodeType, resultNodeType)
        {
            _filteringValuesSource = filteringValuesSource;
        }

        protected BaseFilterableQueryBuilder(
            IDatabaseClient client,
            IFilteringValuesSource filteringValuesSource,
            string internalNodeName = null,
            string resultNodeName = null)
            : base(client, internalNodeName, resultNodeName)
        {
            _filteringValuesSource = filteringValuesSource;
        }

        /// <summary>
        /// Call this before the relation filters it should govern, since clauses already added to
        /// Query are not rebuilt.
        /// </summary>
        public IBaseFilterableQueryBuilder<T, TResult, TConfiguration> ChangeFilterStrategy(
            RelationFilterType relationFilterType)
        {
            _filterStrategy = relationFilterType;

            return this;
        }

        /// <summary>
        /// Matches the relation from T to TOut, whatever the filter strategy.
        /// </summary>
        public IBaseFilterableQueryBuilder<T, TResult, TConfiguration> MatchDependency<TOut>()
        {
            BuildBasicQuery<T, TOut>(RelationshipDirection.Outgoing, RelationFilterType.MatchFilter);

            return this;
        }

        /// <summary>
        /// The lambda's parameter names become the Cypher identifiers, so they must match node
        /// names already bound in the query. This opens a new WHERE rather than appending with AND.
        /// </summary>
        public IBaseFilterableQueryBuilder<T, TResult, TConfiguration> ApplyFilter<T1>(
            Expression<Func<T1, bool>> expression)
        {
            Query = Query.Where(expression);

            return this;
        }

        public IBaseFilterableQueryBuilder<T, TResult, TConfiguration> ApplyFilter<T1, T2>(
            Expression<Func<T1, T2, bool>> expression)
        {
            Query = Query.Where(expression);

            return this;
        }

        /// <summary>
        /// The pattern string from GetFilteringPath is used as a pattern predicate and appended
        /// with AndWhere, so a WHERE must already be open. For T1 Offer and T2 Price the nodes are
        /// named offer and price.
        /// </summary>
        public IBaseFilterableQueryBuilder<T, TResult, TConfiguration> ApplyRelationFilter<T1, T2>(
            RelationshipDirection relationshipDirection = RelationshipDirection.Outgoing)
        {
            Query = Query.AndWhere(
                GetFilteringPath<T1, T2>(
                    typeof(T1).Name.ToCamelCase(),
                    typeof(T2).Name.ToCamelCase(),
                    relationshipDirection));

            return this;
        }

        /// <summary>
        /// Builds the TIn-to-TOut relation under the current strategy, then the caller's predicate
        /// on TIn, then the node-context condition for TOut. That last step always uses AND,
        /// because by then the predicate has opened or extended a WHERE.
        /// </summary>
        public IBaseFilterableQueryBuilder<T, TResult, TConfiguration> FilterByDependency<TIn, TOut>(
            Expression<Func<TIn, bool>> expression,
            string start = null,
            string end = null,
            RelationshipDirection relationshipDirection = RelationshipDirection.Outgoing)
        {
            FilterByDependency<TIn, TOut>(
                start,
                end,
                relationshipDirection);

            AddExpressionByFilterStrategy(expression);

            NodeContextImplementationFilter<TOut>(true);

            return this;
        }

        /// <summary>
        /// Relates T to TOut without any predicate and without the node-context condition.
        /// </summary>
        public IBaseFilterableQueryBuilder<T, TResult, TConfiguration> FilterByDependency<TOut>()
        {
            return FilterByDependency<TOut>(false);
        }

        /// <summary>
        /// Filters by dependency.
        /// Use when current query result class has different domain node than the one which is being filtered
        /// </summary>
        public IBaseFilterableQueryBuilder<T, TResult, TConfiguration> FilterByDependency<TOut>(
            bool includeNodeContextFiltering)
        {
            FilterByDependency<T, TOut>();

            if (includeNodeContextFiltering)
            {
                // The where strategy has a WHERE open already; the match strategy starts one.
                NodeContextImplementationFilter<TOut>(_filterStrategy == RelationFilterType.WhereFilter);
            }

            return this;
        }

        /// <summary>
        /// Node names left null default to the camel-cased type names. Pass them explicitly when
        /// the same type appears twice in one query, or when a name bound earlier must be reused.
        /// </summary>
        public IBaseFilterableQueryBuilder<T, TResult, TConfiguration> FilterByDependency<TIn, TOut>(
            string start = null,
            string end = null,
            RelationshipDirection relationshipDirection = RelationshipDirection.Outgoing)
        {
            start ??= typeof(TIn).Name.ToCamelCase();
            end ??= typeof(TOut).Name.ToCamelCase();

            BuildBasicQuery<TIn, TOut>(
                start,
                end,
                relationshipDirection,
                _filterStrategy);

            return this;
        }

        /// <summary>
        /// Relates TIn and TOut through a TJoint node, using one direction for each side of the
        /// joint. The optional predicate targets the joint node, so its lambda parameter should
        /// carry the joint name.
        /// </summary>
        public IBaseFilterableQueryBuilder<T, TResult, TConfiguration> FilterByDependency<TIn, TOut, TJoint>(
            Expression<Func<TJoint, bool>> jointExpression = null,
            string start = null,
            string end = null,
            string joint = null,
            RelationshipDirection firstJointRelationshipDirection = RelationshipDirection.Outgoing,
            RelationshipDirection secondJointRelationshipDirection = RelationshipDirection.Outgoing)
        {
            start ??= typeof(TIn).Name.ToCamelCase();
            end ??= typeof(TOut).Name.ToCamelCase();
            joint ??= typeof(TJoint).Name.ToCamelCase();

            BuildBasicRelationQuery<TIn, TOut, TJoint>(
                start: start,
                end: end,
                joint: joint,
                firstJointRelationshipDirection: firstJointRelationshipDirection,
                secondJointRelationshipDirection: secondJointRelationshipDirection,
                _filterStrategy);

            if (jointExpression != null)
            {
                AddExpressionByFilterStrategy(jointExpression);
            }

            return this;
        }

        /// <summary>
        /// Under the where strategy the relation query leaves a WHERE open, so the predicate is
        /// ANDed onto it. Under any other strategy the predicate starts its own WHERE.
        /// </summary>
        private void AddExpressionByFilterStrategy<TExpr>(
            Expression<Func<TExpr, bool>> expression)
        {
            Query = _filterStrategy == RelationFilterType.WhereFilter
                ? Query.AndWhere(expression)
                : Query.Where(expression);
        }

        /// <summary>
        /// Adds nothing unless TNode implements the node-context interface for this configuration
        /// type. TNode needs a public parameterless constructor, because an instance is created
        /// only to read its type name and generated value.
        /// </summary>
        private void NodeContextImplementationFilter<TNode>(bool isAdditionalCondition)
        {
            if (!typeof(INodeContextImplementation<TConfiguration>).IsAssignableFrom(typeof(TNode)))
            {
                return;
            }

            var node = (INodeContextImplementation<TConfiguration>)Activator.CreateInstance<TNode>();
            var nodeName = typeof(TNode).Name.ToCamelCase();

            // Both values are passed as parameters named after the node.
            var condition = $"({nodeName}.type = ${nodeName}Type " +
                            $"AND {nodeName}.value = ${nodeName}Value)";

            // For TNode Market this gives "(market.type = $marketType AND market.value =
            // $marketValue)". The values are bound as parameters rather than written into the
            // text. GenerateValue receives Configuration, so SetConfiguration has to run first.
            Query = (isAdditionalCondition
                ? Query.AndWhere(condition)
                : Query.Where(condition))
                .WithParam(nodeName + "Type", node.OperatingTypeName)
                .WithParam(nodeName + "Value", node.GenerateValue(Configuration));
        }

        /// <summary>
        /// Uses TResult as the node the indicator points to.
        /// </summary>
        public IBaseFilterableQueryBuilder<T, TResult, TConfiguration> FilterByIndicator<TIndicator>()
            where TIndicator : IIndicator
        {
            return FilterByIndicator<TIndicator, TResult>();
        }

        public IBaseFilterableQueryBuilder<T, TResult, TConfiguration> FilterByIndicator<TIndicator, TOut>()
            where TIndicator : IIndicator
        {
            // Throws InvalidCastException if the source given at construction does not implement
            // the typed interface for TConfiguration.
            var value = ((IFilteringValuesSource<TConfiguration>)_filteringValuesSource)
                .GetFilteringValue<TIndicator>(Configuration);

            // The equality predicate is applied to the TIndicator node, which is the start of the
            // relation.
            FilterByDependency<TIndicator, TOut>(CreateEqualityExpression<TIndicator>(value));

            return this;
        }

        /// <summary>
        /// Builds the lambda "x =&gt; x.value == value" and names its parameter after the
        /// camel-cased type, because that name becomes the Cypher identifier. For SomeIndicator and
        /// 3 it yields someIndicator.value = 3.
        /// </summary>
        private Expression<Func<TIndicator, bool>> CreateEqualityExpression<TIndicator>(int value)
        {
            var parameter =
                Expression.Parameter(typeof(TIndicator), typeof(TIndicator).Name.ToCamelCase());

            // Expression.Property throws ArgumentException unless TIndicator has a property named
            // exactly "value". Expression.Equal then requires that property to be comparable with
            // an int constant.
            var property = Expression.Property(parameter, "value");

            var targetValue = Expression.Constant(value);

            return Expression.Lambda<Func<TIndicator, bool>>(
                Expression.Equal(property, targetValue),
                parameter);
        }
    }
}
