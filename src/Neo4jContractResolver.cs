/*
 * Extends the JSON:API contract resolver so that members marked with JsonApiContractAttribute
 * serialize under the attribute's PropertyName.
 */
using System.Reflection;
using JsonApiSerializer.ContractResolvers;
using Newtonsoft.Json.Serialization;

namespace MiveNo.Data.Access;

// Changes to make resource attribute names options compatible
public class Neo4jContractResolver : JsonApiContractResolver
{
    protected override JsonProperty CreateProperty(
        MemberInfo member,
        Newtonsoft.Json.MemberSerialization memberSerialization)
    {
        JsonProperty property = base.CreateProperty(member, memberSerialization);
        JsonApiContractAttribute attribute = member.GetCustomAttribute<JsonApiContractAttribute>();
        
        if (attribute != null)
        {
            // A null, empty or whitespace PropertyName falls back to the member's own name,
            // replacing whatever name the base resolver chose; members without the attribute keep
            // the base name.
            property.PropertyName = string.IsNullOrWhiteSpace(attribute.PropertyName) ? member.Name : attribute.PropertyName;
        }

        return property;
    }
}
