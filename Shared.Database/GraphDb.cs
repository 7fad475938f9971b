/*
 * Keeps an in-memory graph of nodes keyed by id, whose values come from an MQTT server. Each
 * intercepted publish whose topic equals a node id stores the UTF-8 payload as that node's "value"
 * property and empties the query cache. QueryAsync returns a cached answer or runs
 * ExecuteQueryAsync and caches any non-null result within a size limit. Nodes must be added before
 * AddEdge can link them.
 */
using MQTTnet.Server;
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;

namespace Shared.Database;

public class GraphDb
{
    private readonly MqttServer _mqttServer;
    private readonly int _maxCacheSize;
    private readonly ConcurrentDictionary<string, GraphNode> _nodes = new();
    private readonly ConcurrentDictionary<string, object> _queryCache = new();

    public GraphDb(MqttServer mqttServer, int maxCacheSize = 100)
    {
        _mqttServer = mqttServer;
        _maxCacheSize = maxCacheSize;
        _mqttServer.InterceptingPublishAsync += HandleMqttMessage;
    }

    private Task HandleMqttMessage(InterceptingPublishEventArgs eventArgs)
    {
        var topic = eventArgs.ApplicationMessage.Topic;
        var payload = eventArgs.ApplicationMessage.Payload.ToArray();
        var value = System.Text.Encoding.UTF8.GetString(payload);

        // Update the value of the node whose id matches the topic
        if (_nodes.TryGetValue(topic, out var node))
        {
            // The raw string is stored whether or not it is numeric; FindTempAbove later skips
            // values that do not parse.
            node.Properties["value"] = value;
            // The cached query results are stale now
            _queryCache.Clear();
        }

        return Task.CompletedTask;
    }

    public void AddNode(string id,string type, Dictionary<string, object>? properties = null)
    {
        // An existing node with the same id is replaced, losing its edges and value.
        _nodes[id] = new GraphNode(id, type, properties);
    }

    public void AddEdge(string fromId, string toId, string relationship)
    {
        // If either id is unknown, no edge is added and no error is raised.
        if (_nodes.TryGetValue(fromId, out var from) && _nodes.TryGetValue(toId, out var to))
        {
            // Each link is recorded on both nodes with the same label, so linking a pair twice
            // adds duplicate edges.
            from.Edges.Add(new Edge(to, relationship));
            to.Edges.Add(new Edge(from, relationship));
        }
    }

    public async Task<object> QueryAsync(string query)
    {
        // Cached answers are dropped when a node value changes.
        if (_queryCache.TryGetValue(query, out var cachedResult))
        {
            return cachedResult;
        }

        var result = await ExecuteQueryAsync(query);
        CacheQuery(query, result);
        return result;
    }

    private Task<object> ExecuteQueryAsync(string query)
    {
        // Example query format: "FindTempAbove=72"
        if (query.StartsWith("FindTempAbove"))
        {
            // Takes the text after the first '=': "FindTempAbove=72.5" gives 72.5; a query without
            // '=' throws IndexOutOfRangeException, and non-numeric text throws FormatException.
            var threshold = double.Parse(query.Split('=')[1], CultureInfo.InvariantCulture);
            var tempNodes = _nodes.Values
                .Where(n => n.Type == "brick:TemperatureSensor");

            var result = new List<object>();
            foreach (var node in tempNodes)
            {
                // The comparison is strict, so a value of "72" with threshold 72 is left out.
                if (node.Properties.TryGetValue("value", out var valueObj) &&
                    double.TryParse(valueObj.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) &&
                    value > threshold)
                {
                    result.Add(new { Id = node.Id, Value = value });
                }
            }

            return Task.FromResult<object>(result);
        }

        // Unrecognised queries give null, which CacheQuery does not store, so they run again every
        // time.
        return Task.FromResult<object>(null);
    }

    private void CacheQuery(string query, object result)
    {
        // Eviction runs before the null check, so a null result can still remove an entry when the
        // cache is full.
        if (_queryCache.Count >= _maxCacheSize)
        {
            // Simple eviction strategy: remove the first key the dictionary yields
            var oldestKey = _queryCache.Keys.First();
            _queryCache.TryRemove(oldestKey, out _);
        }

        if (result != null)
        {
            _queryCache[query] = result;
        }
    }
}

public class Edge
{
    public Edge(GraphNode target, string relationship)
    {
        Target = target;
        Relationship = relationship;
    }

    public GraphNode Target { get; }
    public string Relationship { get; }
}
