using Neo4jClient;

namespace MiveNo.Data.Access.Base.QueryBuilders
{
    public abstract partial class BaseQueryBuilder<T, TResult, TConfiguration>
    {
        /// <summary>
        /// Subclasses add their starting clauses here; runs from the constructor and from
        /// ResetQuery.
        /// </summary>
        protected abstract void InitQuery();

        /// <summary>
        /// Adds the relation from start to end: a MATCH pattern for MatchFilter, a condition joined
        /// with AND for WhereFilter.
        /// </summary>
        protected void BuildBasicQuery<TIn, TOut>(
            string start,
            string end,
            RelationshipDirection direction,
            RelationFilterType relationFilterType)
        {
            AddRelationFilter(GetFilteringPath<TIn, TOut>(start, end, direction), relationFilterType);
        }

        /// <summary>
        /// Adds the path that runs from start through joint to end, as BuildBasicQuery does.
        /// </summary>
        protected void BuildBasicRelationQuery<TIn, TOut, TJoint>(
            string start,
            string end,
            string joint,
            RelationshipDirection firstJointRelationshipDirection,
            RelationshipDirection secondJointRelationshipDirection,
            RelationFilterType relationFilterType)
        {
            var firstPath = GetFilteringPath<TIn, TJoint>(start, joint, firstJointRelationshipDirection);
            var secondPath = GetFilteringPath<TJoint, TOut>(joint, end, secondJointRelationshipDirection);

            // The second path starts with the joint node that ends the first one.
            AddRelationFilter(firstPath + secondPath.Substring(secondPath.IndexOf(')') + 1), relationFilterType);
        }

        private void AddRelationFilter(string path, RelationFilterType relationFilterType)
        {
            Query = relationFilterType == RelationFilterType.MatchFilter
                ? Query.Match(path)
                : Query.AndWhere(path);
        }
    }
}
