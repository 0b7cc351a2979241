/*
 * Base entity that pairs a value with a display name. Id is the value's text, so a null value
 * makes Id throw. DisplayName returns name unless overridden.
 */
using System.Diagnostics;
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace MiveNo.Data.Access.Base
{
    [DebuggerDisplay("{" + nameof(value) + "}  {" + nameof(Id) + "} -> {" + nameof(DisplayName) + "}")]
    public abstract class RegularEntity<T> : IIdentifiable, IEntity
    {
        public T value { get; set; }
        public string name { get; set; }

        public virtual string Id => value.ToString();
        public virtual string DisplayName => name;
    }
}
