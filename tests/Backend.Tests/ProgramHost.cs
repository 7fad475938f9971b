using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using MQTTnet;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests;

/// <summary>
/// Runs the built program as its start command does: the app folder from Apps/&lt;App&gt;/seed.sql
/// beside the program's folder, selected in Apps/config.json.
/// </summary>
public sealed class ProgramHost : IAsyncDisposable
{
    /// <summary>
    /// Resolved once per test run by walking up from the build output; see FindRepoRoot.
    /// </summary>
    public static readonly string RepoRoot = FindRepoRoot();
    private static readonly string BinDir = AppContext.BaseDirectory;
    /// <summary>
    /// Static and shared by every host, so constructing a new host overwrites the previous host's
    /// config.json and register file.
    /// </summary>
    public static readonly string AppsDir = Path.GetFullPath(Path.Combine(BinDir, "..", "Apps"));

    public string App { get; }
    public string AppDir => Path.Combine(AppsDir, App);
    public int HttpPort { get; }
    public HttpClient Http { get; }
    /// <summary>
    /// Copied into the child's environment only in StartAsync, so edits made after a start take
    /// effect on the next start.
    /// </summary>
    public Dictionary<string, string> Environment { get; } = new();
    private readonly StringBuilder _log = new();
    private Process? _process;
    private readonly List<IMqttClient> _clients = new();
    private Process? _rtuDevice;

    /// <summary>The stand-in RS-485 device's register values, as JSON.</summary>
    public string RtuRegisters => Path.Combine(AppsDir, "rtu-registers.json");

    /// <summary>
    /// Output events append from thread-pool threads, so reads and appends share this lock.
    /// </summary>
    public string Log { get { lock (_log) return _log.ToString(); } }

    /// <summary>
    /// Where set, the program runs as run.sh runs it off the device: on the system stand-ins of
    /// stubs/System, with this folder as their scratch and the folder above Apps as /opt/Backend.
    /// </summary>
    public string? SystemScratch { get; set; }

    /// <summary>
    /// Any existing app folder is deleted first, so each host starts from the seed and the given
    /// retained pairs only.
    /// </summary>
    public ProgramHost(string app, params (string Topic, string Payload)[] retained)
    {
        App = app;
        if (Directory.Exists(AppDir)) Directory.Delete(AppDir, true);
        Directory.CreateDirectory(AppDir);
        // With pooling off, disposing the connection closes the file before the program opens it.
        using (var db = new SqliteConnection($"Data Source={Path.Combine(AppDir, "app.db")};Pooling=False"))
        {
            db.Open();
            Sql(db, File.ReadAllText(Path.Combine(RepoRoot, "Apps", app, "seed.sql")));
            // Written after the seed as QoS 0 rows, so a retained pair can replace a seeded row it
            // conflicts with.
            foreach (var (topic, payload) in retained)
                Sql(db, "INSERT OR REPLACE INTO Mqtt (Topic, Payload, QoS) VALUES ($t, $p, 0);", ("$t", topic), ("$p", payload));
        }
        File.WriteAllText(Path.Combine(AppsDir, "config.json"), $"{{\"defaultApp\": \"{app}\"}}");
        // The port comes from the seed's App/HttpPort row; a missing row makes int.Parse throw
        // here.
        HttpPort = int.Parse(QueryAppDb("SELECT Payload FROM Mqtt WHERE Topic = 'App/HttpPort';")!);
        // The cookie container carries the login session into the token request, and redirects
        // come back as responses instead of being followed.
        Http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false })
        {
            BaseAddress = new Uri($"http://127.0.0.1:{HttpPort}")
        };
        Environment["APP_PATH"] = AppDir;
        Environment["HARDWARE_STANDIN"] = "1";
        Environment["MODBUS_RTU_PORT"] = Path.Combine(AppsDir, "ttyRTU");
        // Reset on every construction: register 42 holds 107 and register 43 holds 2150.
        File.WriteAllText(RtuRegisters, "{\"42\": 107, \"43\": 2150}");
    }

    public static void Sql(SqliteConnection db, string sql, params (string Name, object Value)[] parameters)
    {
        using var cmd = new SqliteCommand(sql, db);
        foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Reads the saved app.db file, as a person opening it would.</summary>
    public string? QueryAppDb(string sql, params (string Name, object Value)[] parameters)
    {
        using var db = new SqliteConnection($"Data Source={Path.Combine(AppDir, "app.db")};Mode=ReadOnly;Pooling=False");
        db.Open();
        using var cmd = new SqliteCommand(sql, db);
        foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value);
        return cmd.ExecuteScalar()?.ToString();
    }

    public async Task<ProgramHost> StartAsync()
    {
        // With SystemScratch set, isolate.sh receives the folder above Apps, the scratch folder
        // and "dotnet", and the dll path is appended after them.
        var start = new ProcessStartInfo(SystemScratch is null ? "dotnet" : Path.Combine(RepoRoot, "stubs", "System", "isolate.sh"))
        {
            WorkingDirectory = BinDir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true
        };
        if (SystemScratch is not null)
            foreach (var argument in new[] { Path.GetDirectoryName(AppsDir)!, SystemScratch, "dotnet" })
                start.ArgumentList.Add(argument);
        start.ArgumentList.Add(Path.Combine(BinDir, "Backend.Engine.dll"));
        // Cleared so that the wait for the republish line matches only this run's output.
        lock (_log) _log.Clear();
        // Started once per host and kept across restarts; the stale port file is deleted so that
        // the poll below waits for the script to create a new one.
        if (_rtuDevice is null)
        {
            File.Delete(Environment["MODBUS_RTU_PORT"]);
            _rtuDevice = Process.Start("python3", new[] { Path.Combine(RepoRoot, "stubs", "ModbusRtuDevice", "rtu_device.py"), Environment["MODBUS_RTU_PORT"], RtuRegisters });
            while (!File.Exists(Environment["MODBUS_RTU_PORT"])) await Task.Delay(50);
        }
        foreach (var (key, value) in Environment) start.Environment[key] = value;
        if (App == "Cloud")
        {
            // As the README's Cloud command sets them.
            start.Environment["AzureAd__Instance"] = "https://127.0.0.1:5050/";
            start.Environment["AzureAd__TenantId"] = "stand-in";
            start.Environment["AzureAd__ClientId"] = "cloud-app";
        }
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => { lock (_log) _log.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_log) _log.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        // Fails after 60 s, or sooner if the program exits, with the captured output in the
        // exception.
        await WaitForAsync(() => Log.Contains("[MQTT] Republished"), "the retained republish");
        // SecurityService hooks the broker within half a second of its start.
        await Task.Delay(1000);
        return this;
    }

    public async Task StopAsync()
    {
        // Kestrel waits for open MQTT connections before the program's own stop runs.
        foreach (var client in _clients.Where(c => c.IsConnected)) await client.DisconnectAsync();
        _clients.Clear();
        if (_process is null || _process.HasExited) return;
        // The shell loops that SysStatusService starts would outlive the program.
        Process.Start("pkill", $"-TERM -P {_process.Id}")!.WaitForExit();
        Process.Start("kill", $"-TERM {_process.Id}")!.WaitForExit();
        // Allows up to 400 × 100 ms, that is 40 s, for a clean exit before the whole process tree
        // is killed.
        for (int i = 0; i < 400 && !_process.HasExited; i++) await Task.Delay(100);
        if (!_process.HasExited) _process.Kill(true);
        _process = null;
    }

    public async Task WaitForAsync(Func<bool> condition, string what, int seconds = 60)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            // An exited program can never meet the condition, so the wait ends at once with its
            // output.
            if (DateTime.UtcNow > until || _process is { HasExited: true })
                throw new TimeoutException($"No {what}. Program output:\n{Log}");
            await Task.Delay(100);
        }
    }

    /// <summary>Publishes App/Save until the condition on app.db holds: writes reach it through AppDb's queue.</summary>
    public async Task SaveUntilAsync(IMqttClient client, Func<bool> saved)
    {
        // Gives up silently after 50 rounds of 200 ms, about 10 s, so callers must check the
        // database themselves afterwards.
        for (int i = 0; i < 50 && !saved(); i++)
        {
            await PublishAsync(client, "App/Save", "1");
            await Task.Delay(200);
        }
    }

    /// <summary>Logs in with the seed's user and returns a token from GET /api/auth/token.</summary>
    public async Task<string> LoginTokenAsync()
    {
        var login = await Http.PostAsJsonAsync("/api/auth/login", new { username = "admin", password = "admin" });
        login.EnsureSuccessStatusCode();
        using var response = await TokenOfNewSessionAsync(() => Http.GetAsync("/api/auth/token"));
        var token = await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
        return token.GetProperty("token").GetString()!;
    }

    /// <summary>
    /// GET /api/auth/token right after a sign-in. The new session reaches AppDb through its write
    /// queue, which may still be busy: on 401 it asks again a few times, fewer than the lockout allows.
    /// </summary>
    public static async Task<HttpResponseMessage> TokenOfNewSessionAsync(Func<Task<HttpResponseMessage>> getToken)
    {
        var response = await getToken();
        // At most three retries 250 ms apart, four requests in all; any response other than 401
        // ends the loop at once.
        for (int i = 0; i < 3 && response.StatusCode == HttpStatusCode.Unauthorized; i++)
        {
            response.Dispose();
            await Task.Delay(250);
            response = await getToken();
        }
        return response;
    }

    public async Task<IMqttClient> ConnectMqttAsync(string? password = null)
    {
        // With no password given, a fresh sign-in token serves as the MQTT password.
        password ??= await LoginTokenAsync();
        var client = new MqttClientFactory().CreateMqttClient();
        var options = new MqttClientOptionsBuilder()
            .WithTcpServer("127.0.0.1", 1883)
            .WithClientId("test-" + Guid.NewGuid().ToString("N")[..8])
            .WithCredentials("test", password)
            .Build();
        var result = await client.ConnectAsync(options);
        // A refused connection throws with the result code instead of returning an unusable
        // client.
        if (result.ResultCode != MqttClientConnectResultCode.Success)
            throw new MQTTnet.Adapter.MqttConnectingFailedException(result.ResultCode.ToString(), null);
        _clients.Add(client);
        return client;
    }

    /// <summary>Subscribes to a filter and collects what arrives, topic by topic.</summary>
    public static async Task<Dictionary<string, string>> CollectAsync(IMqttClient client, string filter)
    {
        var received = new Dictionary<string, string>();
        // A later message on the same topic overwrites the earlier one; the dictionary keeps
        // filling after return, so readers should take the same lock.
        client.ApplicationMessageReceivedAsync += e =>
        {
            lock (received) received[e.ApplicationMessage.Topic] = e.ApplicationMessage.ConvertPayloadToString();
            return Task.CompletedTask;
        };
        await client.SubscribeAsync(filter);
        return received;
    }

    public static Task PublishAsync(IMqttClient client, string topic, string payload, bool retain = false)
    {
        return client.PublishAsync(new MqttApplicationMessageBuilder()
            .WithTopic(topic).WithPayload(payload).WithRetainFlag(retain).Build());
    }

    public void StopRtuDevice()
    {
        _rtuDevice?.Kill();
        _rtuDevice?.WaitForExit();
    }

    /// <summary>
    /// The program stops first, then the RTU device, and only then is the HTTP client disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        StopRtuDevice();
        Http.Dispose();
    }

    private static string FindRepoRoot()
    {
        // Stops at the first folder holding Backend.slnx; if the filesystem root is passed without
        // finding one, Parent becomes null and the loop throws.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Backend.slnx"))) dir = dir.Parent!;
        return dir.FullName;
    }
}
