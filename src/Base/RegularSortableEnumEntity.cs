/*
 * Enum entity with a sort order and a country code. The value constructor stores the enum as an
 * int, defaults name to the member name, and seeds sortOrder from that int.
 */
using System;

namespace MiveNo.Data.Access.Base
{
    public abstract class RegularSortableEnumEntity<T> : RegularEnumEntity<T>, ISortable, ICountryData where T : struct
    {
        public string countryCode { get; set; }
        public int sortOrder { get; set; }

        protected RegularSortableEnumEntity()
        {
        }

        protected RegularSortableEnumEntity(T enumValue, string name = null)
        {
            value = Convert.ToInt32(enumValue);
            this.name = name ?? enumValue.ToString();
            sortOrder = this.value;
        }
    }
}
