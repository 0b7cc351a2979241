/*
 * Adds an integer sortOrder to a value-and-name entity so callers can order it.
 */
namespace MiveNo.Data.Access.Base
{
    public abstract class RegularSortableEntity<T> : RegularEntity<T>, ISortable
    {
        public int sortOrder { get; set; }
    }
}
