/*
 * Relays between browser WebSocket clients and the in-process MQTT broker. The singleton handler
 * subscribes to the broker's publish interception in its constructor, serializes each intercepted
 * publish once as camel-case JSON, and sends it to each registered socket. A socket is registered
 * with its own one-slot semaphore when HandleAsync starts and is removed when its receive loop
 * ends. The semaphore keeps sends to the same socket from overlapping, because a WebSocket allows
 * one send at a time. The middleware accepts upgrades on one path and holds the request open while
 * the loop runs.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using MQTTnet;
using MQTTnet.Server;
using Shared.Tools;

namespace Backend.Engine.Websocket
{
    /// <summary>
    /// Bridges browser WebSockets and the broker: a text frame {"topic": "...", "payload": "..."}
    /// is published into the broker, and every message the broker accepts goes to every open
    /// socket in the same form.
    /// </summary>
    public class WebsocketHandler
    {
        private readonly MqttServer _mqttServer;
        /// <summary>
        /// Concurrent because receive loops add and remove entries while broker callbacks enumerate
        /// the dictionary.
        /// </summary>
        private readonly ConcurrentDictionary<WebSocket, SemaphoreSlim> _sockets = new();

        public WebsocketHandler(MqttServer mqttServer)
        {
            _mqttServer = mqttServer;
            _mqttServer.InterceptingPublishAsync += ForwardToSockets;
        }

        public record Frame(string Topic, string Payload);

        /// <summary>
        /// Web defaults give camelCase property names and case-insensitive reading, so frames look
        /// like {"topic": ..., "payload": ...}.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

        private async Task ForwardToSockets(InterceptingPublishEventArgs e)
        {
            // With no sockets, the frame is not serialized at all.
            if (_sockets.IsEmpty) return;
            var frame = JsonSerializer.SerializeToUtf8Bytes(
                new Frame(e.ApplicationMessage.Topic, e.ApplicationMessage.Payload.ByteToString()), JsonOptions);
            // Sockets are served one after another, so a slow client delays delivery to the
            // sockets after it.
            foreach (var (socket, sendLock) in _sockets)
            {
                await sendLock.WaitAsync();
                try
                {
                    if (socket.State == WebSocketState.Open)
                        await socket.SendAsync(frame, WebSocketMessageType.Text, true, CancellationToken.None);
                }
                catch (Exception) { /* a closing socket is removed by its own receive loop */ }
                finally { sendLock.Release(); }
            }
        }

        public async Task HandleAsync(WebSocket socket)
        {
            _sockets[socket] = new SemaphoreSlim(1, 1);
            // One 64 KiB buffer per connection; a longer message arrives in several reads, which
            // are joined in the stream until EndOfMessage.
            var buffer = new byte[64 * 1024];
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    using var text = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                        text.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);

                    // A close frame ends the loop; binary frames are skipped.
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    if (result.MessageType != WebSocketMessageType.Text) continue;

                    Frame? frame;
                    try { frame = JsonSerializer.Deserialize<Frame>(text.ToArray(), JsonOptions); }
                    catch (JsonException) { continue; }
                    // A missing or empty topic, or a JSON null, skips the frame; a missing payload
                    // becomes an empty string.
                    if (string.IsNullOrEmpty(frame?.Topic)) continue;

                    var message = new MqttApplicationMessageBuilder()
                        .WithTopic(frame.Topic)
                        .WithPayload(frame.Payload ?? string.Empty)
                        .Build();
                    // Awaited, so messages from one socket enter the broker in the order they were
                    // received.
                    await _mqttServer.InjectApplicationMessage(new InjectedMqttApplicationMessage(message));
                }
            }
            catch (WebSocketException) { }
            finally
            {
                // Runs on every exit, including a dropped connection, so ForwardToSockets stops
                // sending to this socket.
                _sockets.TryRemove(socket, out _);
            }
        }

        public async Task CloseAllAsync()
        {
            // Each close is tried on its own, so an error on one socket does not stop the others.
            foreach (var socket in _sockets.Keys)
            {
                try { await socket.CloseAsync(WebSocketCloseStatus.EndpointUnavailable, "Server shutting down", CancellationToken.None); }
                catch (Exception) { }
            }
        }
    }

    public static class WebsocketService
    {
        public static void AddWebsocketHandler(this IServiceCollection services)
        {
            services.AddSingleton<WebsocketHandler>();
        }

        public static void UseWebsocketServer(this WebApplication app, string path)
        {
            app.UseWebSockets();
            // Any other path, or a request that is not an upgrade, passes on to the next
            // middleware.
            app.Use(async (context, next) =>
            {
                if (context.Request.Path == path && context.WebSockets.IsWebSocketRequest)
                {
                    // The request stays inside HandleAsync until the socket closes, and the socket
                    // is disposed afterwards.
                    using var socket = await context.WebSockets.AcceptWebSocketAsync();
                    await app.Services.GetRequiredService<WebsocketHandler>().HandleAsync(socket);
                }
                else
                {
                    await next(context);
                }
            });
        }

        public static void ShutdownWebsocketServer(this WebApplication app)
        {
            // Blocks until every socket has been sent its close.
            app.Services.GetRequiredService<WebsocketHandler>().CloseAllAsync().GetAwaiter().GetResult();
            Console.WriteLine("Websocket server closed.");
        }
    }
}
