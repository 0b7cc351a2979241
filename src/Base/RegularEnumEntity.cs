/*
 * Enum-backed entity that stores the enum as its int value. The constructor rejects any non-enum T
 * at runtime, because the struct constraint alone would also admit int or other structs.
 */
using System;
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace MiveNo.Data.Access.Base
{
    public abstract class RegularEnumEntity<T> : RegularEntity<int>, IRegularEnumEntity<T> where T : struct
    {
        protected RegularEnumEntity()
        {
            if (!typeof(T).IsEnum)
            {
                throw new ArgumentException("RegularEnumEntity type supports enums only! Provided type: " + typeof(T).Name);
            }
        }

        /// <summary>
        /// Yields the enum member name, or the bare number when value matches no member.
        /// </summary>
        public override string Id => IdEnum.ToString();

        [System.Text.Json.Serialization.JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public int IdInt => value;

        [System.Text.Json.Serialization.JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public T IdEnum => (T)(object)value;
    }
}
