/*
 * Adds an article number, Varcond and a decimal Price to the sortable enum entity. Both
 * constructors only pass through to the base, so these fields start unset.
 */
namespace MiveNo.Data.Access.Base
{
    public abstract class RegularSortableEnumEntityWithPrice<T> : RegularSortableEnumEntity<T>, IPriceInfo, ICode where T : struct
    {
        protected RegularSortableEnumEntityWithPrice()
        {
        }

        protected RegularSortableEnumEntityWithPrice(T enumValue, string name = null) : base(enumValue, name)
        {
        }

        public string ArticleNumber { get; set; }
        public string Varcond { get; set; }
        public decimal Price { get; set; }
    }
}
