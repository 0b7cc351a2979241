// Stand-in for Neo4jClient, which no registry here serves, and for the Neo4j server it talks to,
// which can't be had here: the client holds an in-memory graph, loaded from a JSON file when it
// connects, and runs the query text itself (CypherRunner.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Neo4jClient.Cypher;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Neo4jClient
{
    public enum RelationshipDirection
    {
        Automatic,
        Incoming,
        Outgoing
    }

    public interface IGraphClient : IDisposable
    {
        bool IsConnected { get; }

        DefaultContractResolver JsonContractResolver { get; set; }

        ICypherFluentQuery Cypher { get; }

        Task ConnectAsync();
    }

    public class GraphClient : IGraphClient
    {
        private readonly Uri _rootUri;
        private Graph _graph;
        private bool _disposed;

        /// <summary>
        /// rootUri locates the JSON graph file: { "nodes": [{ "id", "labels", "properties" }],
        /// "relationships": [{ "type", "start", "end", "properties" }] }.
        /// </summary>
        public GraphClient(Uri rootUri)
        {
            _rootUri = rootUri;
        }

        public bool IsConnected => _graph != null;

        public DefaultContractResolver JsonContractResolver { get; set; } = new DefaultContractResolver();

        public ICypherFluentQuery Cypher => new CypherFluentQuery(this);

        public Task ConnectAsync()
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Reading a missing or malformed file throws from this call itself, because the task
            // is already completed by then, whereas Neo4jClient's ConnectAsync reports a failed
            // connection through the task it returns.
            _graph = Graph.Load(_rootUri.LocalPath);

            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _disposed = true;
            _graph = null;
        }

        internal Task<List<object>> RunAsync(CypherQuery query)
        {
            // As with a server, a failure shows in the task, not in the call.
            return Task.Run(() => new CypherRunner(
                    _graph ?? throw new InvalidOperationException(
                        "The graph client is not connected to the server; call ConnectAsync first."),
                    query.QueryParameters)
                .Run(query.QueryText));
        }

        internal async Task<IEnumerable<TResult>> ResultsAsync<TResult>(CypherQuery query)
        {
            var serializer = JsonSerializer.Create(new JsonSerializerSettings { ContractResolver = JsonContractResolver });

            return (await RunAsync(query))
                .Select(value => Graph.ToJson(value).ToObject<TResult>(serializer))
                .ToList();
        }
    }

    internal class Node
    {
        public string Id;
        public HashSet<string> Labels;
        public Dictionary<string, object> Properties;
    }

    internal class Relationship
    {
        public string Type;
        public Node Start;
        public Node End;
        public Dictionary<string, object> Properties;
    }

    internal class Graph
    {
        public List<Node> Nodes;
        public List<Relationship> Relationships;

        public static Graph Load(string path)
        {
            var json = JObject.Parse(System.IO.File.ReadAllText(path));
            var nodes = json["nodes"].Select(n => new Node
            {
                Id = n["id"].ToString(),
                Labels = n["labels"]?.Select(l => l.ToString()).ToHashSet() ?? new HashSet<string>(),
                Properties = ToProperties(n["properties"])
            }).ToDictionary(n => n.Id);

            return new Graph
            {
                Nodes = nodes.Values.ToList(),
                Relationships = (json["relationships"] ?? new JArray()).Select(r => new Relationship
                {
                    Type = r["type"].ToString(),
                    Start = nodes[r["start"].ToString()],
                    End = nodes[r["end"].ToString()],
                    Properties = ToProperties(r["properties"])
                }).ToList()
            };
        }

        private static Dictionary<string, object> ToProperties(JToken properties)
        {
            return (FromJson(properties) as Dictionary<string, object>) ?? new Dictionary<string, object>();
        }

        /// <summary>
        /// A JSON value as a Cypher value: long, double, string, bool, list, map or null.
        /// </summary>
        public static object FromJson(JToken token)
        {
            return token switch
            {
                null => null,
                JObject o => o.Properties().ToDictionary(p => p.Name, p => FromJson(p.Value)),
                JArray a => a.Select(FromJson).ToList(),
                JValue { Type: JTokenType.Integer } v => Convert.ToInt64(v.Value),
                JValue { Type: JTokenType.Float } v => Convert.ToDouble(v.Value),
                JValue { Type: JTokenType.Null or JTokenType.Undefined } => null,
                JValue { Type: JTokenType.Boolean } v => v.Value,
                JValue v => v.ToString(),
                _ => throw new InvalidOperationException($"Unsupported value {token}")
            };
        }

        /// <summary>
        /// A returned value as JSON: a node or relationship gives its properties.
        /// </summary>
        public static JToken ToJson(object value)
        {
            return value switch
            {
                Node n => ToJson(n.Properties),
                Relationship r => ToJson(r.Properties),
                Dictionary<string, object> map => new JObject(map.Select(p => new JProperty(p.Key, ToJson(p.Value)))),
                List<object> list => new JArray(list.Select(ToJson)),
                _ => new JValue(value)
            };
        }
    }
}
