using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;
using Shared.Database;
using Shared.Tools;

namespace Backend.Engine.Mqtt
{
    /// <summary>
    /// The broker's own handlers: token login, retained topics kept in the Mqtt table, and their
    /// republish at start.
    /// </summary>
    public class MqttHandler
    {
        private readonly AppDb _appDb;
        private readonly MqttServer _mqttServer;
        private readonly TokenValidationParameters _tokenParameters;

        public MqttHandler(AppDb appDb, MqttServer mqttServer, IConfiguration config)
        {
            _appDb = appDb;
            _mqttServer = mqttServer;
            // Same key, issuer and audience as Authentication.GenerateJwtToken.
            _tokenParameters = new TokenValidationParameters
            {
                ValidIssuer = Auth.Authentication.TokenIssuer,
                ValidAudience = Auth.Authentication.TokenAudience,
                IssuerSigningKey = Auth.Authentication.TokenKey(config),
                ValidAlgorithms = new[] { SecurityAlgorithms.HmacSha256 }
            };
        }

        /// <summary>
        /// The password must be a token from GET /api/auth/token whose session is still stored.
        /// </summary>
        public async Task ValidateConnection(ValidatingConnectionEventArgs e)
        {
            var result = await new JsonWebTokenHandler().ValidateTokenAsync(e.Password ?? string.Empty, _tokenParameters);
            string? jti = result.IsValid ? (result.SecurityToken as JsonWebToken)?.Id : null;
            if (string.IsNullOrEmpty(jti) || _appDb.GetUserFromSession(jti) is null)
            {
                e.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
            }
        }

        public Task OnClientConnected(ClientConnectedEventArgs e)
        {
            Console.WriteLine($"[MQTT] Client '{e.ClientId}' connected from {e.Endpoint}.");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Keeps each retained publish in the Mqtt table; an empty retained payload removes the
        /// topic.
        /// </summary>
        public Task InterceptPublishAsync(InterceptingPublishEventArgs e)
        {
            var message = e.ApplicationMessage;
            if (!message.Retain) return Task.CompletedTask;

            if (message.Payload.IsEmpty)
            {
                _appDb.QueueNonQuery("DELETE FROM Mqtt WHERE Topic = @Topic;",
                    new Dictionary<string, object> { { "@Topic", message.Topic } });
            }
            else
            {
                _appDb.QueueNonQuery("INSERT OR REPLACE INTO Mqtt (Topic, Payload, QoS) VALUES (@Topic, @Payload, @QoS);",
                    new Dictionary<string, object>
                    {
                        { "@Topic", message.Topic },
                        { "@Payload", message.Payload.ByteToString() },
                        { "@QoS", (int)message.QualityOfServiceLevel }
                    });
            }
            return Task.CompletedTask;
        }

        public static Task InterceptSubscriptionAsync(InterceptingSubscriptionEventArgs e)
        {
            return Task.CompletedTask;
        }

        public void RepublishRetainedMessages()
        {
            var retained = _appDb.GetRetainedTopics();
            foreach (var (topic, payload, qos) in retained)
            {
                var message = new MqttApplicationMessageBuilder()
                    .WithTopic(topic)
                    .WithPayload(payload)
                    .WithQualityOfServiceLevel((MqttQualityOfServiceLevel)qos)
                    .WithRetainFlag(true)
                    .Build();
                _mqttServer.InjectApplicationMessage(new InjectedMqttApplicationMessage(message)).GetAwaiter().GetResult();
            }
            Console.WriteLine($"[MQTT] Republished {retained.Count} retained topics.");
            _appDb.AppStarted = true;
        }

        /// <summary>
        /// Hands the stored retained topics that match the patterns to a handler hooked after the
        /// republish at start, as the broker hands them on when they are published live. An error in
        /// the handler is logged and ends no caller, as with a live publish.
        /// </summary>
        public static async Task HandRetainedAsync(AppDb appDb, Func<InterceptingPublishEventArgs, Task> handler, params string[] patterns)
        {
            foreach (var (topic, payload) in appDb.GetWithPatterns(patterns))
            {
                var message = new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(payload).WithRetainFlag(true).Build();
                try
                {
                    await handler(new InterceptingPublishEventArgs(message, string.Empty, string.Empty, new Dictionary<object, object>(), CancellationToken.None));
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[MQTT] Retained topic {topic} failed in its handler: {ex.Message}");
                }
            }
        }
    }
}
