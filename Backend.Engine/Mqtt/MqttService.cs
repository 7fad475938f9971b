/*
 * Registers the embedded MQTT broker with dependency injection and wires its events to the single
 * MqttHandler instance. AddMqttServer runs at service registration. UseMqttServer maps the
 * WebSocket endpoint and attaches the handlers, and ShutdownMqttServer detaches them again.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.AspNetCore;
using MQTTnet.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Backend.Engine.Mqtt
{

    public static class MqttService
    {
        public static void AddMqttServer(this IServiceCollection services)
        {
            services.AddHostedMqttServer(optionsBuilder =>
            {
                // Opens the default TCP listener on port 1883 and lets up to 1,000,000 messages
                // queue for each client.
                optionsBuilder
                    .WithDefaultEndpoint()
                    .WithDefaultEndpointPort(1883)
                    .WithMaxPendingMessagesPerClient(1000000);
            });

            services.AddMqttConnectionHandler();
            // As a singleton, the same MqttHandler is resolved in UseMqttServer and
            // ShutdownMqttServer, so the -= calls there remove the same delegates the += calls
            // added.
            services.AddSingleton<MqttHandler>();
        }

        public static void UseMqttServer(this WebApplication app, string path = "/mqtt")
        {
            // Configure WebSockets endpoint (for MQTT over WebSockets)
            app.MapConnectionHandler<MqttConnectionHandler>(path, options =>
            {
                // Accepts the first WebSocket subprotocol the client offers, or none if it offers
                // none.
                options.WebSockets.SubProtocolSelector = protocolList =>
                    protocolList.FirstOrDefault() ?? string.Empty;
            });

            // Hook into MQTT server lifecycle
            app.UseMqttServer(server =>
            {
                var mqtt = app.Services.GetRequiredService<MqttHandler>();

                // 1. Authentication / Validation
                server.ValidatingConnectionAsync += mqtt.ValidateConnection;

                // 2. Client Connect Logic
                server.ClientConnectedAsync += mqtt.OnClientConnected;

                // 3. Publish Interception
                server.InterceptingPublishAsync += mqtt.InterceptPublishAsync;

                // 4. Subscription Interception
                server.InterceptingSubscriptionAsync += MqttHandler.InterceptSubscriptionAsync;

                // 5. Startup Logic
                server.StartedAsync += e =>
                {
                    // Republish the retained messages
                    mqtt.RepublishRetainedMessages();
                    // Retained messages are republished only once the broker has started.
                    return Task.CompletedTask;
                };
            });
        }

        public static void ShutdownMqttServer(this WebApplication app)
        {
            app.UseMqttServer(server =>
            {
                var mqtt = app.Services.GetRequiredService<MqttHandler>();

                server.ValidatingConnectionAsync -= mqtt.ValidateConnection;
                server.ClientConnectedAsync -= mqtt.OnClientConnected;
                server.InterceptingPublishAsync -= mqtt.InterceptPublishAsync;
                // A static method, so it is removed without resolving any instance.
                server.InterceptingSubscriptionAsync -= MqttHandler.InterceptSubscriptionAsync;
            });

            Console.WriteLine("MQTT event handlers detached.");
        }

    }
}
