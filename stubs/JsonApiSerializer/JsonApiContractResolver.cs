// Stand-in for JsonApiSerializer, which no registry here serves: the contract resolver whose
// CreateProperty Neo4jContractResolver overrides.
using Newtonsoft.Json.Serialization;

namespace JsonApiSerializer.ContractResolvers;

public class JsonApiContractResolver : DefaultContractResolver
{
}
