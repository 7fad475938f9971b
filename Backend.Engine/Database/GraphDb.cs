/*
 * Holds an in-memory graph of typed nodes joined by named edges, where a node's id doubles as an
 * MQTT topic. Every message published through the MQTT server passes through HandleMqttMessage,
 * which writes the UTF-8 payload into the "value" property of the node whose id equals the topic
 * and empties the query cache. QueryAsync answers from that cache when it can, otherwise runs the
 * query over the current node values and caches any non-null result. Only queries starting with
 * "FindTempAbove" return anything.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MQTTnet.Server;
using System.Buffers;

namespace Backend.Engine.Database
{
    public class GraphDb
    {
        /// <summary>
        /// Keyed by node id, which HandleMqttMessage compares with the exact topic string.
        /// </summary>
        private readonly ConcurrentDictionary<string, GraphNode> _nodes = new();
        /// <summary>
        /// Maps query text to its result; emptied whenever any node value changes.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> _queryCache = new();
        private readonly MqttServer _mqttServer;
        private readonly int _maxCacheSize;

        public GraphDb(MqttServer mqttServer, int maxCacheSize = 100)
        {
            _mqttServer = mqttServer;
            _maxCacheSize = maxCacheSize;

            // Subscribing here makes every publish through this server reach the graph for as long
            // as the server lives.
            _mqttServer.InterceptingPublishAsync += HandleMqttMessage;
        }

        private Task HandleMqttMessage(InterceptingPublishEventArgs eventArgs)
        {
            var topic = eventArgs.ApplicationMessage.Topic;
            byte[] payloadBytes = eventArgs.ApplicationMessage.Payload.ToArray();
            // Bytes are decoded as UTF-8 before being stored, so a node's value is always a
            // string; an empty payload gives "".
            var value = Encoding.UTF8.GetString(payloadBytes);

            // Update node value based on MQTT topic
            if (_nodes.TryGetValue(topic, out var node))
            {
                // Properties is a ConcurrentDictionary, as queries read it at the same time. A new
                // value makes the cached query results stale, so they are dropped.
                node.Properties["value"] = value;
                _queryCache.Clear();
            }

            // Returning at once leaves the publish itself unchanged; a topic with no matching node
            // is simply ignored.
            return Task.CompletedTask;
        }

        public void AddNode(string id, string type, Dictionary<string, object>? properties = null)
        {
            // An id already present is replaced by a new node with no edges.
            _nodes[id] = new GraphNode(id, type, properties);
        }

        public void AddEdge(string fromId, string toId, string relationship)
        {
            // If either id is unknown, no edge is added and no error is raised.
            if (!_nodes.TryGetValue(fromId, out var fromNode) || !_nodes.TryGetValue(toId, out var toNode))
                return;

            // The same relationship is recorded on both ends, so edges read the same from either
            // node; adding the pair twice stores it twice.
            fromNode.Edges.Add(new Edge(toNode, relationship));
            toNode.Edges.Add(new Edge(fromNode, relationship));
        }

        public async Task<object?> QueryAsync(string query)
        {
            // Cached results are dropped when a node value changes.
            if (_queryCache.TryGetValue(query, out var cachedResult))
                return cachedResult;

            var result = await ExecuteQueryAsync(query);

            CacheQuery(query, result);

            return result;
        }

        private Task<object?> ExecuteQueryAsync(string query)
        {
            if (query.StartsWith("FindTempAbove"))
            {
                // The threshold is the text after the first '=': "FindTempAbove=21.5" gives 21.5.
                // A query with no '=' throws when the split result is indexed.
                var threshold = double.Parse(query.Split('=')[1], CultureInfo.InvariantCulture);
                var sensors = _nodes.Values
                    .Where(n => n.Type == "brick:TemperatureSensor");

                var results = new List<object>();
                foreach (var node in sensors)
                {
                    // Values are parsed with the invariant culture and must be strictly above the
                    // threshold: "22.0" passes for 21.5, while "21.5" or a missing or non-numeric
                    // value is skipped.
                    if (node.Properties.TryGetValue("value", out var val) && double.TryParse(val.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value > threshold)
                        results.Add(new { node.Id, Value = value });
                }

                return Task.FromResult<object?>(results);
            }
            // An unknown query gives null, which CacheQuery does not store, so it is worked out
            // again each time.
            return Task.FromResult<object?>(null);
        }

        private void CacheQuery(string query, object? result)
        {
            // At the limit one entry is removed before storing, so with 100 entries the new one
            // keeps the count at 100; the one removed is whichever key the enumeration yields
            // first.
            if (_queryCache.Count >= _maxCacheSize)
            {
                var oldestKey = _queryCache.Keys.First();
                _queryCache.TryRemove(oldestKey, out _);
            }

            if (result != null)
                _queryCache[query] = result;
        }
    }

    public class GraphNode
    {
        public GraphNode(string id, string type, Dictionary<string, object>? properties = null)
        {
            Id = id;
            Type = type;
            // The caller's dictionary is copied, so changing it later does not affect the node.
            Properties = new ConcurrentDictionary<string, object>(properties ?? new Dictionary<string, object>());
        }
        public string Id { get; }
        public string Type { get; }
        public ConcurrentDictionary<string, object> Properties { get; }
        public List<Edge> Edges { get; } = new List<Edge>();
    }

    public class Edge
    {
        public Edge(GraphNode target, string relationship)
        {
            // Holds the node object itself rather than its id, so a step to the target needs no
            // lookup.
            Target = target;
            Relationship = relationship;
        }
        public GraphNode Target { get; }
        public string Relationship { get; }
    }
}
