/*
 * Checks the Cloud app's report scheduler through MQTT. Report configurations are created, listed,
 * updated, enabled and deleted by publishing to Reports topics, and runs publish LastStatus,
 * LastRun and NextRun. Mail goes to a local Python mail server on port 5025 that writes each
 * message into its own folder under the outbox. StartAsync runs at setup and after every restart:
 * it connects a new client collecting all topics and republishes the retained zone and device
 * data. Per-client answers come back on topics prefixed with that client's id.
 */
using System.Diagnostics;
using System.Text.Json;
using MQTTnet;
using Xunit;

namespace Backend.Tests;

/// <summary>
/// Jobs 11 to 13: report configurations over MQTT, scheduled and on-demand reports, and the instant
/// report, mailed through the SendGrid stand-in.
/// </summary>
public class ReportTests : IAsyncLifetime
{
    private readonly ProgramHost _host = new("Cloud");
    private readonly string _outbox = Path.Combine(ProgramHost.AppsDir, "mail");
    private Process? _mailServer;
    private IMqttClient _client = null!;
    private Dictionary<string, string> _received = null!;

    /// <summary>
    /// The quotes carry backslashes because Config places this text inside a JSON string. The outer
    /// JSON then decodes it to a JSON array text holding one Ops recipient.
    /// </summary>
    private const string Recipients = "[{\\\"name\\\":\\\"Ops\\\",\\\"email\\\":\\\"ops@one.example\\\"}]";

    public async Task InitializeAsync()
    {
        // The outbox is removed so that MailFolders counts only this test's mails.
        if (Directory.Exists(_outbox)) Directory.Delete(_outbox, true);
        _mailServer = Process.Start("python3", new[] { Path.Combine(ProgramHost.RepoRoot, "stubs", "SendGridStandIn", "mail_server.py"), "5025", _outbox });
        // The mail host and key are set before StartAsync so the app process starts with them.
        _host.Environment["SENDGRID_HOST"] = "http://127.0.0.1:5025";
        _host.Environment["SENDGRID_API_KEY"] = "test-key";
        await StartAsync();
    }

    private async Task StartAsync()
    {
        await _host.StartAsync();
        _client = await _host.ConnectMqttAsync();
        _received = await ProgramHost.CollectAsync(_client, "#");
        // The seed is two zones and three devices, with Damper C in zone 2 at health 0. These are
        // retained, so they can be read after they are published.
        foreach (var (topic, payload) in new[]
        {
            ("Zones/1/Name", "Stairs"), ("Zones/1/Status", "1"), ("Zones/2/Name", "Garage"), ("Zones/2/Status", "2"),
            ("Devices/1/Name", "Damper A"), ("Devices/1/Zone", "1"), ("Devices/1/Health", "1"),
            ("Devices/2/Name", "Damper B"), ("Devices/2/Zone", "1"), ("Devices/2/Health", "1"),
            ("Devices/3/Name", "Damper C"), ("Devices/3/Zone", "2"), ("Devices/3/Health", "0")
        })
            await ProgramHost.PublishAsync(_client, topic, payload, retain: true);
    }

    public async Task DisposeAsync()
    {
        await _host.DisposeAsync();
        _mailServer?.Kill();
    }

    private string Mine => _client.Options.ClientId;

    private string Received(string topic) { lock (_received) return _received.GetValueOrDefault(topic, ""); }

    private async Task<JsonElement[]> GetAllAsync()
    {
        // The previous answer is removed first, so the wait only passes on the reply to this
        // request.
        lock (_received) _received.Remove($"{Mine}/Reports/GetAll_Response");
        await ProgramHost.PublishAsync(_client, "Reports/GetAll", "1");
        await _host.WaitForAsync(() => Received($"{Mine}/Reports/GetAll_Response") != "", "the report list");
        return JsonSerializer.Deserialize<JsonElement[]>(Received($"{Mine}/Reports/GetAll_Response"))!;
    }

    /// <summary>
    /// The schedule, recipients and dataConfig values are strings holding escaped JSON. The default
    /// schedule, for example, yields
    /// "schedule":"{\"frequency\":\"weekly\",\"hours\":8,\"days\":[0]}".
    /// </summary>
    private static string Config(string name, string schedule = "{\\\"frequency\\\":\\\"weekly\\\",\\\"hours\\\":8,\\\"days\\\":[0]}", string type = "zone_summary", string recipients = Recipients) =>
        $"{{\"name\":\"{name}\",\"reportType\":\"{type}\",\"schedule\":\"{schedule}\",\"recipients\":\"{recipients}\",\"dataConfig\":\"{{}}\"}}";

    private async Task<int> CreateAsync(string config)
    {
        // Counting before and after shows exactly one report was added. The new report's id is
        // taken as the largest id in the list.
        int before = (await GetAllAsync()).Length;
        await ProgramHost.PublishAsync(_client, "Reports/Create", config);
        await _host.WaitForAsync(() => _host.Log.Contains("[ReportScheduler] Created new report"), "the new report");
        var all = await GetAllAsync();
        Assert.Equal(before + 1, all.Length);
        return all.Max(r => r.GetProperty("id").GetInt32());
    }

    /// <summary>
    /// Each mail has one folder. The result is empty while the outbox does not exist.
    /// </summary>
    private string[] MailFolders() => Directory.Exists(_outbox) ? Directory.GetDirectories(_outbox) : [];

    [Fact]
    public async Task Report_configurations_are_created_updated_enabled_deleted_and_kept_across_a_restart()
    {
        int id = await CreateAsync(Config("Weekly zones"));
        await ProgramHost.PublishAsync(_client, $"Reports/{id}/Update", Config("Renamed"));
        await _host.WaitForAsync(() => _host.Log.Contains($"Updated report {id}"), "the update");
        await ProgramHost.PublishAsync(_client, $"Reports/{id}/Enabled", "false");
        await _host.WaitForAsync(() => _host.Log.Contains($"Report {id} enabled: False"), "the disable");

        // App/Save is published before the stop. After the restart the list must hold only the
        // renamed, disabled report.
        await ProgramHost.PublishAsync(_client, "App/Save", "1");
        await _host.StopAsync();
        await StartAsync();
        var report = Assert.Single(await GetAllAsync());
        Assert.Equal("Renamed", report.GetProperty("name").GetString());
        Assert.False(report.GetProperty("enabled").GetBoolean());

        await ProgramHost.PublishAsync(_client, $"Reports/{id}/Delete", "1");
        await _host.WaitForAsync(() => _host.Log.Contains($"Deleted report {id}"), "the delete");
        Assert.Empty(await GetAllAsync());
    }

    [Fact]
    public async Task Execute_mails_the_zone_summary_pdf_and_publishes_the_status()
    {
        int id = await CreateAsync(Config("Weekly zones"));
        // Executing must publish LastStatus "success" and a LastRun starting with today's local
        // date. It must also leave one mail folder whose mail.json names the recipient and holds
        // one PDF.
        await ProgramHost.PublishAsync(_client, $"Reports/{id}/Execute", "1");
        await _host.WaitForAsync(() => Received($"Reports/{id}/LastStatus") == "success", "LastStatus success");
        Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), Received($"Reports/{id}/LastRun"));

        var mail = Assert.Single(MailFolders());
        Assert.Contains("ops@one.example", File.ReadAllText(Path.Combine(mail, "mail.json")));
        var pdf = File.ReadAllBytes(Assert.Single(Directory.GetFiles(mail, "*.pdf")));
        Assert.Equal("%PDF-", System.Text.Encoding.ASCII.GetString(pdf, 0, 5));
    }

    [Fact]
    public async Task A_schedule_due_now_fires_by_itself_and_publishes_the_next_run()
    {
        // The report runs daily at the hour and minute one minute from now. The run has up to 150
        // seconds to happen, after which NextRun must fall on the following day.
        var due = DateTime.Now.AddMinutes(1);
        int id = await CreateAsync(Config("Daily", $"{{\\\"frequency\\\":\\\"daily\\\",\\\"hours\\\":{due.Hour},\\\"minutes\\\":{due.Minute}}}"));
        await _host.WaitForAsync(() => Received($"Reports/{id}/LastStatus") == "success", "the scheduled run", seconds: 150);
        await _host.WaitForAsync(() => Received($"Reports/{id}/NextRun").StartsWith(due.AddDays(1).ToString("yyyy-MM-dd")), "the next run");
        Assert.Single(MailFolders());
    }

    [Fact]
    public async Task Send_instant_mails_and_answers_and_refuses_no_recipients()
    {
        // An empty recipient list is refused with "No recipients selected". One recipient gives
        // "success":true and a single mail.
        await ProgramHost.PublishAsync(_client, "Reports/SendInstant", "{\"title\":\"Now\",\"description\":\"Asked for\",\"recipients\":[]}");
        await _host.WaitForAsync(() => Received($"{Mine}/Reports/SendInstant_Response").Contains("No recipients selected"), "the refusal");

        await ProgramHost.PublishAsync(_client, "Reports/SendInstant", "{\"title\":\"Now\",\"description\":\"Asked for\",\"recipients\":[{\"name\":\"Ops\",\"email\":\"ops@one.example\"}]}");
        await _host.WaitForAsync(() => Received($"{Mine}/Reports/SendInstant_Response").Contains("\"success\":true"), "the success answer");
        Assert.Single(MailFolders());
    }

    [Fact]
    public async Task Unknown_type_malformed_json_and_disabled_reports_send_nothing()
    {
        // An unknown report type ends with LastStatus "error", and malformed JSON fails the
        // create. A disabled report is skipped on Execute. No mail may be written in any of these
        // cases.
        int unknown = await CreateAsync(Config("Odd", type: "no_such_type"));
        await ProgramHost.PublishAsync(_client, $"Reports/{unknown}/Execute", "1");
        await _host.WaitForAsync(() => Received($"Reports/{unknown}/LastStatus") == "error", "the error status");

        await ProgramHost.PublishAsync(_client, "Reports/Create", "{not json");
        await _host.WaitForAsync(() => _host.Log.Contains("[ReportScheduler] Error creating report"), "the refused create");

        int disabled = await CreateAsync(Config("Off"));
        await ProgramHost.PublishAsync(_client, $"Reports/{disabled}/Enabled", "false");
        await _host.WaitForAsync(() => _host.Log.Contains($"Report {disabled} enabled: False"), "the disable");
        await ProgramHost.PublishAsync(_client, $"Reports/{disabled}/Execute", "1");
        await _host.WaitForAsync(() => _host.Log.Contains($"Report {disabled} not found or disabled"), "the skipped run");
        Assert.Empty(MailFolders());
    }

    [Fact]
    public async Task Without_an_api_key_the_run_is_marked_failed()
    {
        // The key is removed before the restart because the environment is given at process start.
        // The run must then be marked "failed" and send no mail.
        _host.Environment.Remove("SENDGRID_API_KEY");
        await _host.StopAsync();
        await StartAsync();
        int id = await CreateAsync(Config("Weekly zones"));
        await ProgramHost.PublishAsync(_client, $"Reports/{id}/Execute", "1");
        await _host.WaitForAsync(() => Received($"Reports/{id}/LastStatus") == "failed", "LastStatus failed");
        Assert.Empty(MailFolders());
    }
}

/// <summary>
/// Uses WeeklyTrigger directly, without a host. Start takes the weekdays, the time of day and the
/// week interval.
/// </summary>
public class WeeklyTriggerTests
{
    [Fact]
    public void Every_two_weeks_skips_the_week_in_between()
    {
        using var trigger = new Backend.Engine.Control.WeeklyTrigger(() => { });
        // Today's time has passed, so the next run is today's weekday two weeks on, not one.
        trigger.Start(new[] { DateTime.Now.DayOfWeek }, TimeSpan.Zero, 2);
        Assert.Equal(DateTime.Today.AddDays(14), trigger.NextRun);
    }

    [Fact]
    public async Task Started_again_with_no_days_it_stops_the_running_schedule()
    {
        int runs = 0;
        // Interlocked is used because the callback may run on a timer thread while the test reads
        // the count.
        using var trigger = new Backend.Engine.Control.WeeklyTrigger(() => Interlocked.Increment(ref runs));
        var due = DateTime.Now.AddSeconds(6);
        // The first schedule is due six seconds from now. Starting again with no days must cancel
        // it, so the count stays 0 through a nine-second wait past the due time.
        trigger.Start(new[] { due.DayOfWeek }, due.TimeOfDay, 1);
        trigger.Start(Array.Empty<DayOfWeek>(), TimeSpan.Zero, 1);
        await Task.Delay(9000);
        Assert.Equal(0, runs);
    }
}
