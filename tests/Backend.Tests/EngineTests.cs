/*
 * Drives a FireDamperCentral program through MQTT, HTTP and a WebSocket. xUnit makes a new
 * instance for each test, so each test gets its own ProgramHost, started in InitializeAsync and
 * disposed afterwards. The tests act as clients do, publishing to App/ and Users/ topics or
 * calling /api/auth, then wait for the effect in the log, in app.db or in the collected messages.
 * AppStartTests starts each of three apps once.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using MQTTnet;
using MQTTnet.Adapter;
using Xunit;

namespace Backend.Tests;

/// <summary>
/// Jobs 1 to 8: the program's start, broker, WebSocket bridge, console capture, saving, system
/// status and login, each on a freshly started FireDamperCentral app.
/// </summary>
public class EngineTests : IAsyncLifetime
{
    private readonly ProgramHost _host = new("FireDamperCentral");

    public Task InitializeAsync() => _host.StartAsync();

    public Task DisposeAsync() => _host.DisposeAsync().AsTask();

    [Fact]
    public async Task Retained_topics_are_kept_across_a_restart_and_an_empty_payload_removes_one()
    {
        // The same token is used again to connect after the restart.
        string token = await _host.LoginTokenAsync();
        var client = await _host.ConnectMqttAsync(token);
        await ProgramHost.PublishAsync(client, "Test/Kept", "42", retain: true);
        await ProgramHost.PublishAsync(client, "Test/Gone", "x", retain: true);
        // Waits until app.db lists both retained topics, so the removal below is checked against a
        // saved Test/Gone.
        await SavedAsync(client, "Test/Gone,Test/Kept");
        // An empty retained payload removes the topic; the next save must leave only Test/Kept.
        await ProgramHost.PublishAsync(client, "Test/Gone", "", retain: true);
        await SavedAsync(client, "Test/Kept");
        await client.DisconnectAsync();

        await _host.StopAsync();
        await _host.StartAsync();

        var again = await _host.ConnectMqttAsync(token);
        var received = await ProgramHost.CollectAsync(again, "Test/#");
        await _host.WaitForAsync(() => { lock (received) return received.ContainsKey("Test/Kept"); }, "retained Test/Kept");
        // The extra half second gives any retained Test/Gone time to arrive as well, so its
        // absence below shows that it was not kept.
        await Task.Delay(500);
        lock (received)
        {
            Assert.Equal("42", received["Test/Kept"]);
            Assert.False(received.ContainsKey("Test/Gone"));
        }
    }

    [Fact]
    public async Task Broker_refuses_a_client_without_a_live_token()
    {
        var session = await LoginAsync();
        string sessionId = session.GetProperty("session_id").GetString()!;
        // Carries the live session's jti, but its lifetime has ended: it was issued and made valid
        // two hours ago and expired one hour ago.
        var expired = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Claims = new Dictionary<string, object> { ["sub"] = "admin", ["jti"] = sessionId },
            IssuedAt = DateTime.UtcNow.AddHours(-2),
            NotBefore = DateTime.UtcNow.AddHours(-2),
            Expires = DateTime.UtcNow.AddHours(-1),
            Issuer = "Solranor",
            Audience = "MQTT",
            SigningCredentials = new SigningCredentials(
                new SymmetricSecurityKey(Encoding.UTF8.GetBytes("REPLACE_WITH_JWT_SIGNING_SECRET_OF_AT_LEAST_32_CHARS")),
                SecurityAlgorithms.HmacSha256)
        });
        // Read before the logout, so this is the token that the logout ends.
        string loggedOut = session.GetProperty("token").GetString()!;
        (await _host.Http.PostAsync("/api/auth/logout", null)).EnsureSuccessStatusCode();
        await Task.Delay(500);

        // Each of the three is used as the MQTT password: a string that is not a token, an expired
        // token and a logged-out token. Each must be refused with BadUserNameOrPassword.
        foreach (var password in new[] { "not-a-token", expired, loggedOut })
        {
            var refused = await Assert.ThrowsAsync<MqttConnectingFailedException>(() => _host.ConnectMqttAsync(password));
            Assert.Contains("BadUserNameOrPassword", refused.Message);
        }
    }

    [Fact]
    public async Task Websocket_on_api_bridges_frames_and_broker_messages()
    {
        var client = await _host.ConnectMqttAsync();
        var received = await ProgramHost.CollectAsync(client, "Ws/#");
        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{_host.HttpPort}/api"), CancellationToken.None);

        // The frame is a JSON object with topic and payload, and the bridge must publish it to the
        // broker.
        var frame = Encoding.UTF8.GetBytes("{\"topic\": \"Ws/FromSocket\", \"payload\": \"a\"}");
        await socket.SendAsync(frame, WebSocketMessageType.Text, true, CancellationToken.None);
        await _host.WaitForAsync(() => { lock (received) return received.GetValueOrDefault("Ws/FromSocket") == "a"; }, "the socket's frame on MQTT");

        await ProgramHost.PublishAsync(client, "Ws/FromMqtt", "b");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var buffer = new byte[64 * 1024];
        // Frames for other topics are skipped. If Ws/FromMqtt never comes, the 20-second token
        // cancels ReceiveAsync and fails the test.
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, timeout.Token);
            var message = JsonDocument.Parse(buffer.AsMemory(0, result.Count)).RootElement;
            if (message.GetProperty("topic").GetString() != "Ws/FromMqtt") continue;
            Assert.Equal("b", message.GetProperty("payload").GetString());
            break;
        }
    }

    [Fact]
    public async Task Console_lines_are_published_as_last_message_and_history()
    {
        var client = await _host.ConnectMqttAsync();
        var received = await ProgramHost.CollectAsync(client, "Console/#");
        // The save makes the save service write console lines, which must appear both as the last
        // message and in the history.
        await ProgramHost.PublishAsync(client, "App/Save", "1");
        await _host.WaitForAsync(() =>
        {
            lock (received)
                return received.GetValueOrDefault("Console/LastMessage", "").Contains("[SaveService]")
                    && received.GetValueOrDefault("Console/History", "").Contains("[SaveService] Saving app...");
        }, "console lines on MQTT");
    }

    [Fact]
    public async Task App_Save_writes_app_db_and_App_SaveInterval_restarts_the_timer()
    {
        var client = await _host.ConnectMqttAsync();
        // Published retained, like the topics that the restart test finds saved in app.db.
        await ProgramHost.PublishAsync(client, "Save/Probe", "1", retain: true);
        // Saves again every 200 ms, up to 50 times (about ten seconds), until the probe is in
        // app.db.
        for (int i = 0; i < 50 && _host.QueryAppDb("SELECT Payload FROM Mqtt WHERE Topic = 'Save/Probe';") != "1"; i++)
        {
            await ProgramHost.PublishAsync(client, "App/Save", "1");
            await Task.Delay(200);
        }
        Assert.Equal("1", _host.QueryAppDb("SELECT Payload FROM Mqtt WHERE Topic = 'Save/Probe';"));

        // The interval is in minutes; the log must show both the new value and the adjusted timer.
        await ProgramHost.PublishAsync(client, "App/SaveInterval", "5");
        await _host.WaitForAsync(() => _host.Log.Contains("New interval: 5 minutes.") && _host.Log.Contains("[SaveService] Timer adjusted. Next save in"), "the new interval");
    }

    [Fact]
    public async Task System_status_and_uptime_are_published()
    {
        // A local time zone other than UTC, as on a device: uptime -s prints the boot time in it.
        await _host.StopAsync();
        // Set between stop and start, as the program takes its environment when it starts.
        _host.Environment["TZ"] = "Europe/Stockholm";
        await _host.StartAsync();
        // uptime -s run in the same zone gives the expected boot time as yyyy-MM-dd HH:mm:ss.
        var uptime = new System.Diagnostics.ProcessStartInfo("uptime", "-s") { RedirectStandardOutput = true };
        uptime.Environment["TZ"] = "Europe/Stockholm";
        var boot = DateTime.ParseExact(System.Diagnostics.Process.Start(uptime)!.StandardOutput.ReadToEnd().Trim(), "yyyy-MM-dd HH:mm:ss", null);
        var client = await _host.ConnectMqttAsync();
        var received = await ProgramHost.CollectAsync(client, "$SYS/#");
        // The App/Uptime check below relies on the collector recording every message the client
        // receives, not only those under $SYS/.
        await client.SubscribeAsync("App/Uptime");
        await _host.WaitForAsync(() =>
        {
            lock (received)
                return received.ContainsKey("App/Uptime") && received.ContainsKey("$SYS/CPU/Cores") && received.ContainsKey("$SYS/AppDb/Version")
                    && received.GetValueOrDefault("$SYS/OS/BootTime", "") != "";
        }, "system status topics");
        // The boot time must come back as dd.MM.yyyy HH:mm:ss followed by " (UTC+"; this zone's
        // offset is positive all year.
        lock (received) Assert.StartsWith($"{boot:dd.MM.yyyy HH:mm:ss} (UTC+", received["$SYS/OS/BootTime"]);
    }

    [Fact]
    public async Task Login_token_and_logout()
    {
        var wrong = await _host.Http.PostAsJsonAsync("/api/auth/login", new { username = "admin", password = "nope" });
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);

        var session = await LoginAsync();
        Assert.Equal("local", session.GetProperty("authType").GetString());
        Assert.Equal("admin", session.GetProperty("customname").GetString());

        (await _host.Http.PostAsync("/api/auth/logout", null)).EnsureSuccessStatusCode();
        // After logout the token endpoint refuses again, which shows that _host.Http carried the
        // session between these calls.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _host.Http.GetAsync("/api/auth/token")).StatusCode);
    }

    [Fact]
    public async Task Lockout_follows_the_login_attempts_time_window_and_lockout_timer_settings()
    {
        var client = await _host.ConnectMqttAsync();
        // Two attempts allowed in a one-second window with a two-second lockout keep the steps
        // below within a few seconds.
        await ProgramHost.PublishAsync(client, "Users/LoginAttempts", "2");
        await ProgramHost.PublishAsync(client, "Users/TimeWindow", "00:00:01");
        await ProgramHost.PublishAsync(client, "Users/LockoutTimer", "00:00:02");
        await Task.Delay(300);

        // Failures further apart than the window do not add up.
        await FailLoginAsync();
        // 1.5 s is longer than the 1 s window, so the second failure counts alone and the right
        // password still works.
        await Task.Delay(1500);
        await FailLoginAsync();
        Assert.Equal(HttpStatusCode.OK, (await LoginResponseAsync()).StatusCode);

        // Two within the window lock the address out, even with the right password, until the timer ends.
        await FailLoginAsync();
        await FailLoginAsync();
        // 429 Too Many Requests: the address is locked out even with the right password.
        Assert.Equal((HttpStatusCode)429, (await LoginResponseAsync()).StatusCode);
        // 2.5 s outlasts the 2 s lockout, so the login works again.
        await Task.Delay(2500);
        Assert.Equal(HttpStatusCode.OK, (await LoginResponseAsync()).StatusCode);
    }

    [Fact]
    public async Task Debug_save_writes_the_session_and_debug_me_names_the_local_user()
    {
        var session = await LoginAsync();
        var save = await _host.Http.PostAsync("/api/auth/entra/debug/save", null);
        Assert.Equal("Database saved to disk", (await save.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString());
        // The saved Sessions row is keyed by the session_id that /api/auth/token reported.
        Assert.Equal("admin", _host.QueryAppDb("SELECT Username FROM Sessions WHERE Jti = $jti;", ("$jti", session.GetProperty("session_id").GetString()!)));

        var me = await _host.Http.GetFromJsonAsync<JsonElement>("/api/auth/entra/debug/me");
        Assert.Equal("local", me.GetProperty("authType").GetString());
        Assert.Equal("admin", me.GetProperty("userId").GetString());
    }

    /// <summary>Saves until app.db holds these Test/ topics.</summary>
    private async Task SavedAsync(MQTTnet.IMqttClient client, string topics)
    {
        // group_concat's default separator is a comma, and the ordered inner query fixes the
        // order, as in "Test/Gone,Test/Kept".
        const string sql = "SELECT group_concat(Topic) FROM (SELECT Topic FROM Mqtt WHERE Topic LIKE 'Test/%' ORDER BY Topic);";
        await _host.SaveUntilAsync(client, () => _host.QueryAppDb(sql) == topics);
        // Asserted again so that, if the saves ran out, the failure shows the expected and actual
        // lists.
        Assert.Equal(topics, _host.QueryAppDb(sql));
    }

    private Task<HttpResponseMessage> LoginResponseAsync() =>
        _host.Http.PostAsJsonAsync("/api/auth/login", new { username = "admin", password = "admin" });

    private async Task FailLoginAsync() =>
        Assert.Equal(HttpStatusCode.Unauthorized, (await _host.Http.PostAsJsonAsync("/api/auth/login", new { username = "admin", password = "wrong" })).StatusCode);

    /// <summary>
    /// Logs in as admin and returns the JSON from /api/auth/token, whose token, session_id,
    /// authType and customname the tests read.
    /// </summary>
    private async Task<JsonElement> LoginAsync()
    {
        (await LoginResponseAsync()).EnsureSuccessStatusCode();
        await Task.Delay(300);
        return await _host.Http.GetFromJsonAsync<JsonElement>("/api/auth/token");
    }
}

public class AppStartTests
{
    [Theory]
    [InlineData("FireDamperCentral")]
    [InlineData("Factory")]
    [InlineData("Cloud")]
    public async Task Each_app_starts_and_answers_http_on_its_port(string app)
    {
        await using var host = await new ProgramHost(app).StartAsync();
        Assert.Contains($"[App] Loading {app}...", host.Log);
        // Without a login the token endpoint answers 401, which shows that HTTP is up on the app's
        // port.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Http.GetAsync("/api/auth/token")).StatusCode);
        var client = await host.ConnectMqttAsync();
        Assert.True(client.IsConnected);
    }
}
