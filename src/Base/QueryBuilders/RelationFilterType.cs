/*
 * Two filtering strategies, selected through ChangeFilterStrategy on the filterable query builder.
 */
namespace MiveNo.Data.Access.Base.QueryBuilders
{
    public enum RelationFilterType
    {
        MatchFilter,
        WhereFilter
    }
}
