/*
 * Extends the Neo4jClient annotations entity resolver so that members carrying
 * Neo4jPropertyAttribute map to the name given in that attribute.
 */
using System.Reflection;
using Neo4jClient.DataAnnotations.Serialization;
using Newtonsoft.Json.Serialization;

namespace MiveNo.Data.Access;

// Changes to make node and edge attribute names options compatible
public class Neo4jEntityResolver : EntityResolver
{
    protected override JsonProperty CreateProperty(
        MemberInfo member,
        Newtonsoft.Json.MemberSerialization memberSerialization)
    {
        JsonProperty property = base.CreateProperty(member, memberSerialization);
        Neo4jPropertyAttribute neo4jPropertyAttribute = member.GetCustomAttribute<Neo4jPropertyAttribute>();

        if (neo4jPropertyAttribute != null)
        {
            // Whitespace-only names count as blank, so the member name is used; for example,
            // PropertyName " " on member Title maps to "Title", while "title" maps to "title".
            property.PropertyName = string.IsNullOrWhiteSpace(neo4jPropertyAttribute.PropertyName) ? member.Name : neo4jPropertyAttribute.PropertyName;
        }

        return property;
    }
}
