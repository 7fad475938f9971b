/*
 * Runs the FireDamperCentral app against a board whose digital inputs and temperature come from
 * one JSON file and whose I2C register and pin writes land in a second JSON state file. Tests talk
 * to the app over MQTT. They publish retained settings and zone or device statuses, then poll a
 * dictionary that collects every topic, or the app's log, until the expected result appears.
 * Requests such as report listing are answered on topics prefixed with the asking client's id,
 * which ConnectAsync returns. FdcZoneTests runs with its own host, whose output functions are
 * given before start.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MQTTnet;
using Xunit;

namespace Backend.Tests;

/// <summary>
/// Jobs 14 to 17 on the stand-in board: the hardware loop, IO settings, zones and zone tests with
/// their stored reports.
/// </summary>
public class FdcTests : IAsyncLifetime
{
    /// <summary>
    /// The Zones/1/Name value handed to the host reaches the app, because the report test later
    /// expects "Stairs" as the report's zone name.
    /// </summary>
    private readonly ProgramHost _host = new("FireDamperCentral", ("Zones/1/Name", "Stairs"));
    private readonly string _inputs = Path.Combine(AppContext.BaseDirectory, "standin-board.json");
    private readonly string _state = Path.Combine(AppContext.BaseDirectory, "standin-board-state.json");

    public async Task InitializeAsync()
    {
        // The inputs file is written before StartAsync so that the app's first read sees all
        // inputs at 0 and a temperature of 25.0.
        File.WriteAllText(_inputs, "{\"inputs\": 0, \"temperature\": 25.0}");
        await _host.StartAsync();
        await _host.WaitForAsync(() => _host.Log.Contains("[FunctionFDC] started."), "the FDC start");
    }

    public Task DisposeAsync() => _host.DisposeAsync().AsTask();

    private JsonElement State() => JsonDocument.Parse(File.ReadAllText(_state)).RootElement;

    /// <summary>
    /// Each ConnectAsync replaces this dictionary. Get locks it because messages keep arriving
    /// while the test reads, and it returns "" for a topic not yet seen, which the waits compare
    /// against.
    /// </summary>
    private Dictionary<string, string> _received = new();

    private string Get(string topic) { lock (_received) return _received.GetValueOrDefault(topic, ""); }

    /// <summary>A client that collects every topic, and its client id.</summary>
    private async Task<(IMqttClient Client, string Me)> ConnectAsync()
    {
        var client = await _host.ConnectMqttAsync();
        _received = await ProgramHost.CollectAsync(client, "#");
        return (client, client.Options.ClientId);
    }

    /// <summary>Device Dev1 in zone 1, its damper A taking part in zone tests.</summary>
    private static async Task DamperInZone1Async(IMqttClient client)
    {
        await ProgramHost.PublishAsync(client, "Zones/1/Dev1/Status", "1", retain: true);
        await ProgramHost.PublishAsync(client, "Devices/Dev1/Settings/DmpAEn", "true", retain: true);
    }

    /// <summary>
    /// Reads the byte stored under register 0x0A of device 0x20 in the state file, or 0 when the
    /// app has not written that register yet.
    /// </summary>
    private byte Olat() => State().GetProperty("i2c").GetProperty("0x20").TryGetProperty("0x0A", out var olat) ? olat.GetByte() : (byte)0;

    [Fact]
    public async Task Hardware_loop_reads_inputs_and_temperature_and_drives_outputs()
    {
        var (client, _) = await ConnectAsync();
        // Under MQTT rules "#" does not match topics that begin with "$", so the chassis
        // temperature needs a subscription of its own.
        await client.SubscribeAsync("$SYS/ChassisTemperature");
        // DI1 as a normally closed sensor alarm of zone 1: an open input is an alarm.
        await ProgramHost.PublishAsync(client, "IO/DI1Function", "2", retain: true);
        await ProgramHost.PublishAsync(client, "IO/DI1Zone", "1", retain: true);
        // DI2 as a normally open sensor alarm of zone 2: a closed input is an alarm.
        await ProgramHost.PublishAsync(client, "IO/DI2Function", "3", retain: true);
        await ProgramHost.PublishAsync(client, "IO/DI2Zone", "2", retain: true);
        // Device 5 of zone 1 reports status 1, which the next wait expects to show as zone status
        // 1.
        await ProgramHost.PublishAsync(client, "Zones/1/5/Status", "1", retain: true);
        await _host.WaitForAsync(() => Get("Zones/1/Status") == "1", "zone 1 OK");

        // With inputs 2, IO/DI1 must read "false". The temperature check only needs the text to
        // start with "31.3", so both 31.25 rounded to one decimal and longer forms pass.
        File.WriteAllText(_inputs, "{\"inputs\": 2, \"temperature\": 31.25}");
        await _host.WaitForAsync(() => Get("$SYS/ChassisTemperature").StartsWith("31.3"), "the chassis temperature");
        await _host.WaitForAsync(() => Get("IO/DI1") == "false", "DI1 closed");
        // Setting inputs back to 0 makes IO/DI1 "true". As a normally closed sensor input this is
        // an alarm, but zone 1 only shows it after its device publishes again.
        File.WriteAllText(_inputs, "{\"inputs\": 0, \"temperature\": 31.25}");
        await _host.WaitForAsync(() => Get("IO/DI1") == "true", "DI1 open");
        // The zone takes the alarm with its devices' next status.
        await ProgramHost.PublishAsync(client, "Zones/1/5/Status", "1", retain: true);
        await _host.WaitForAsync(() => Get("Zones/1/Status") == "2", "the sensor alarm in zone 1");
        // Inputs 1 must set the normally open DI2 input of zone 2 to alarm on Zones/2/DI2/Alarm.
        File.WriteAllText(_inputs, "{\"inputs\": 1, \"temperature\": 31.25}");
        await _host.WaitForAsync(() => Get("Zones/2/DI2/Alarm") == "true", "the normally open sensor alarm of zone 2");

        await ProgramHost.PublishAsync(client, "IO/DO1", "true", retain: true);
        await ProgramHost.PublishAsync(client, "IO/BiasTerm", "true", retain: true);
        await ProgramHost.PublishAsync(client, "IO/EndTerm", "true", retain: true);
        // The wait needs bit 7 of the register clear and bits 2 and 3 both set. For example,
        // 0b0000_1100 passes and 0b1000_1100 does not.
        await _host.WaitForAsync(() => (Olat() & 0x80) == 0 && (Olat() & 0b1100) == 0b1100, "DO1 and both terminators on the MCP23008");
        Assert.True(State().GetProperty("pins").TryGetProperty("16", out _), "the heartbeat LED pin");
    }

    [Fact]
    public async Task Zone_tests_store_reports_that_can_be_listed_and_fetched()
    {
        var (client, me) = await ConnectAsync();
        await DamperInZone1Async(client);
        // A damper of zone 2 that never answers takes no part in zone 1's test.
        await ProgramHost.PublishAsync(client, "Zones/2/Dev2/Status", "1", retain: true);
        await ProgramHost.PublishAsync(client, "Devices/Dev2/Settings/DmpAEn", "true", retain: true);

        // Each pair sets Dev1's damper test status and then starts a zone test with "2". The zone
        // must end on the same value, "1" for the first run and "4" for the second. The 300 ms
        // pause lets the app take the damper status before the test starts.
        foreach (var (damper, result) in new[] { ("1", "1"), ("4", "4") })
        {
            await ProgramHost.PublishAsync(client, "Devices/Dev1/DmpA/TestStatus", damper, retain: true);
            await Task.Delay(300);
            await ProgramHost.PublishAsync(client, "Zones/1/TestStatus", "2", retain: true);
            await _host.WaitForAsync(() => Get("Zones/1/TestStatus") == result, $"test status {result}");
        }

        await ProgramHost.PublishAsync(client, "FdcReports/GetAll", "1");
        await _host.WaitForAsync(() => Get($"{me}/FdcReports/GetAll_Response") != "", "the report list");
        var reports = JsonDocument.Parse(Get($"{me}/FdcReports/GetAll_Response")).RootElement;
        // Two reports are stored, and the list must give the second run's failed report ahead of
        // the first run's passed one.
        Assert.Equal(new[] { false, true }, reports.EnumerateArray().Select(r => r.GetProperty("Passed").GetBoolean()));

        // The first listed report, the failed one, is fetched by id. Its body carries the zone
        // name and a base64 PDF whose first bytes must be "%PDF-".
        long id = reports[0].GetProperty("Id").GetInt64();
        await ProgramHost.PublishAsync(client, "FdcReports/Get", id.ToString());
        await _host.WaitForAsync(() => Get($"{me}/FdcReports/Get_Response") != "", "the report");
        var report = JsonDocument.Parse(Get($"{me}/FdcReports/Get_Response")).RootElement;
        Assert.Equal("Stairs", report.GetProperty("Document").GetProperty("ZoneName").GetString());
        var pdf = Convert.FromBase64String(report.GetProperty("Pdf").GetString()!);
        Assert.Equal("%PDF-", System.Text.Encoding.ASCII.GetString(pdf, 0, 5));
    }

    [Fact]
    public async Task An_aborted_test_stores_nothing_and_one_whose_dampers_never_answer_fails_after_five_minutes()
    {
        var (client, me) = await ConnectAsync();
        await DamperInZone1Async(client);
        // A damper test status of 0 is never a result, so a test on this damper can only end by
        // abort or timeout.
        await ProgramHost.PublishAsync(client, "Devices/Dev1/DmpA/TestStatus", "0", retain: true);
        // In alarm mode the test first switches on DO1 (fire alarm of zone 1) for the alarm delay.
        await ProgramHost.PublishAsync(client, "Zones/1/Mode", "1", retain: true);
        await ProgramHost.PublishAsync(client, "Zones/1/AlarmDelay", "60", retain: true);
        await ProgramHost.PublishAsync(client, "IO/DO1Function", "4", retain: true);
        await ProgramHost.PublishAsync(client, "IO/DO1Zone", "1", retain: true);

        // Starting the test must switch DO1 on. Publishing "5" aborts it and must switch DO1 off,
        // and two seconds later the status must still be 5 with no report stored.
        await ProgramHost.PublishAsync(client, "Zones/1/TestStatus", "2", retain: true);
        await _host.WaitForAsync(() => Get("IO/DO1") == "true", "DO1 on for the running test");
        await ProgramHost.PublishAsync(client, "Zones/1/TestStatus", "5", retain: true);
        await _host.WaitForAsync(() => Get("IO/DO1") == "false", "DO1 off after the abort");
        await Task.Delay(2000);
        Assert.Equal("5", Get("Zones/1/TestStatus"));
        // Alarm mode is turned off again so that the second test starts without the 60-second
        // alarm delay.
        await ProgramHost.PublishAsync(client, "Zones/1/Mode", "0", retain: true);
        await ProgramHost.PublishAsync(client, "FdcReports/GetAll", "1");
        await _host.WaitForAsync(() => Get($"{me}/FdcReports/GetAll_Response") == "[]", "an empty report list");

        await ProgramHost.PublishAsync(client, "Zones/1/TestStatus", "2", retain: true);
        await _host.WaitForAsync(() => Get("Zones/1/TestStatus") == "3", "the second test running");
        // The wait allows 330 seconds against the five-minute timeout. Status 4 must follow, and
        // the report list must then contain a failed report.
        await _host.WaitForAsync(() => Get("Zones/1/TestStatus") == "4", "the timeout", seconds: 330);
        await ProgramHost.PublishAsync(client, "FdcReports/GetAll", "2");
        await _host.WaitForAsync(() => Get($"{me}/FdcReports/GetAll_Response").Contains("\"Passed\":false"), "the failed report");
    }

    [Fact]
    public async Task Only_the_included_zones_get_reports_and_a_bad_zone_list_changes_nothing()
    {
        var (client, me) = await ConnectAsync();
        // SetIncludedZones echoes the stored list. The following "not a list" payload must leave
        // it as ["2"], which GetIncludedZones then returns.
        await ProgramHost.PublishAsync(client, "FdcReports/SetIncludedZones", "[\"2\"]");
        await _host.WaitForAsync(() => Get($"{me}/FdcReports/SetIncludedZones_Response") == "[\"2\"]", "the set zones");
        await ProgramHost.PublishAsync(client, "FdcReports/SetIncludedZones", "not a list");
        await ProgramHost.PublishAsync(client, "FdcReports/GetIncludedZones", "");
        await _host.WaitForAsync(() => Get($"{me}/FdcReports/GetIncludedZones_Response") == "[\"2\"]", "the zones unchanged");

        // Zone 1's test passes with status 1 but stores no report, because only zone 2 is
        // included.
        await ProgramHost.PublishAsync(client, "Zones/1/Dev1/Status", "1", retain: true);
        await ProgramHost.PublishAsync(client, "Zones/1/TestStatus", "2", retain: true);
        await _host.WaitForAsync(() => Get("Zones/1/TestStatus") == "1", "the passed test");
        await ProgramHost.PublishAsync(client, "FdcReports/GetAll", "1");
        await _host.WaitForAsync(() => Get($"{me}/FdcReports/GetAll_Response") == "[]", "no report for zone 1");
    }

    [Fact]
    public async Task A_test_schedule_and_the_retained_settings_are_in_force_again_after_a_restart()
    {
        var client = await _host.ConnectMqttAsync();
        // This is a weekly schedule on day 0 at 03:00. The wait accepts either a NextTest value in
        // the app database that starts with "Monday" or the log line for zone 1.
        await ProgramHost.PublishAsync(client, "Zones/1/TestSchedule", "{\"weeks\":1,\"days\":[0],\"hours\":3,\"minutes\":0}", retain: true);
        await _host.WaitForAsync(() => _host.QueryAppDb("SELECT Payload FROM Mqtt WHERE Topic = 'Zones/1/NextTest';")?.StartsWith("Monday") == true
            || _host.Log.Contains("Zone:1 Weeks:1"), "the armed schedule");
        // A schedule without days fails in its handler, which drops its client; the hardware loop must still run after the restart.
        await ProgramHost.PublishAsync(await _host.ConnectMqttAsync(), "Zones/2/TestSchedule", "{\"weeks\":1,\"hours\":2}", retain: true);
        await ProgramHost.PublishAsync(client, "IO/BiasTerm", "true", retain: true);
        await ProgramHost.PublishAsync(client, "Users/LoginAttempts", "1", retain: true);
        // The predicate waits until the app database's Mqtt table holds LoginAttempts as "1", so
        // the retained values are stored before the stop.
        await _host.SaveUntilAsync(client, () => _host.QueryAppDb("SELECT Payload FROM Mqtt WHERE Topic = 'Users/LoginAttempts';") == "1");

        await _host.StopAsync();
        // The state file is deleted so that the terminator check after the restart sees only what
        // the new process writes.
        File.Delete(_state);
        await _host.StartAsync();
        await _host.WaitForAsync(() => _host.Log.Contains("Zone:1 Weeks:1"), "the schedule armed after the restart");
        await _host.WaitForAsync(() => _host.Log.Contains("[FunctionFDC] started."), "the hardware loop after the restart");
        await _host.WaitForAsync(() => File.Exists(_state) && (Olat() & 0b0100) != 0, "the bias terminator after the restart");
        // The restored login count of 1 plus this one failed attempt is enough for the correct
        // password below to be refused with 429. That shows the count came back after the restart.
        await _host.Http.PostAsJsonAsync("/api/auth/login", new { username = "admin", password = "nope" });
        Assert.Equal((HttpStatusCode)429, (await _host.Http.PostAsJsonAsync("/api/auth/login", new { username = "admin", password = "admin" })).StatusCode);
    }
}

/// <summary>
/// Uses its own host started with DO1 given function 2 and DO2 given function 3, both in zone 1.
/// The single test follows the zone status as its devices change and checks both outputs by their
/// polarity.
/// </summary>
public class FdcZoneTests : IAsyncLifetime
{
    private readonly ProgramHost _host = new("FireDamperCentral", ("IO/DO1Function", "2"), ("IO/DO1Zone", "1"), ("IO/DO2Function", "3"), ("IO/DO2Zone", "1"));

    public async Task InitializeAsync()
    {
        await _host.StartAsync();
        await _host.WaitForAsync(() => _host.Log.Contains("[FunctionFDC] started."), "the FDC start");
    }

    public Task DisposeAsync() => _host.DisposeAsync().AsTask();

    [Fact]
    public async Task Zone_status_follows_its_devices_and_drives_the_outputs_by_their_polarity()
    {
        var client = await _host.ConnectMqttAsync();
        var received = await ProgramHost.CollectAsync(client, "#");
        string Get(string topic) { lock (received) return received.GetValueOrDefault(topic, ""); }

        // Device 7 reports status 1 and device 8 reports status 3, which must give zone status 3.
        await ProgramHost.PublishAsync(client, "Zones/1/7/Status", "1", retain: true);
        await ProgramHost.PublishAsync(client, "Zones/1/8/Status", "3", retain: true);
        // Active high drives DO1 on an alarm, active low drives DO2 off.
        await _host.WaitForAsync(() => Get("Zones/1/Status") == "3" && Get("IO/DO1") == "true" && Get("IO/DO2") == "false", "the damper alarm");

        // With device 8 still at 3, device 7 moving to 2 must raise the zone to 4.
        await ProgramHost.PublishAsync(client, "Zones/1/7/Status", "2", retain: true);
        await _host.WaitForAsync(() => Get("Zones/1/Status") == "4", "sensor and damper alarm");

        // With both devices back at 1, the zone must return to 1 and both outputs must swap back.
        await ProgramHost.PublishAsync(client, "Zones/1/7/Status", "1", retain: true);
        await ProgramHost.PublishAsync(client, "Zones/1/8/Status", "1", retain: true);
        await _host.WaitForAsync(() => Get("Zones/1/Status") == "1" && Get("IO/DO1") == "false" && Get("IO/DO2") == "true", "the zone back to OK");
    }
}
