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
    private readonly ProgramHost _host = new("FireDamperCentral", ("Zones/1/Name", "Stairs"));
    private readonly string _inputs = Path.Combine(AppContext.BaseDirectory, "standin-board.json");
    private readonly string _state = Path.Combine(AppContext.BaseDirectory, "standin-board-state.json");

    public async Task InitializeAsync()
    {
        File.WriteAllText(_inputs, "{\"inputs\": 0, \"temperature\": 25.0}");
        await _host.StartAsync();
        await _host.WaitForAsync(() => _host.Log.Contains("[FunctionFDC] started."), "the FDC start");
    }

    public Task DisposeAsync() => _host.DisposeAsync().AsTask();

    private JsonElement State() => JsonDocument.Parse(File.ReadAllText(_state)).RootElement;

    private byte Olat() => State().GetProperty("i2c").GetProperty("0x20").TryGetProperty("0x0A", out var olat) ? olat.GetByte() : (byte)0;

    [Fact]
    public async Task Hardware_loop_reads_inputs_and_temperature_and_drives_outputs()
    {
        var client = await _host.ConnectMqttAsync();
        var received = await ProgramHost.CollectAsync(client, "#");
        await client.SubscribeAsync("$SYS/ChassisTemperature");
        await ProgramHost.PublishAsync(client, "IO/DI1Function", "3", retain: true);
        await ProgramHost.PublishAsync(client, "IO/DI1Zone", "1", retain: true);
        await Task.Delay(500);

        File.WriteAllText(_inputs, "{\"inputs\": 2, \"temperature\": 31.25}");
        string Get(string topic) { lock (received) return received.GetValueOrDefault(topic, ""); }
        await _host.WaitForAsync(() => Get("$SYS/ChassisTemperature").StartsWith("31.3"), "the chassis temperature");
        await _host.WaitForAsync(() => Get("IO/DI1") == "true", "DI1");

        await ProgramHost.PublishAsync(client, "IO/DO1", "true", retain: true);
        await ProgramHost.PublishAsync(client, "IO/BiasTerm", "true", retain: true);
        await ProgramHost.PublishAsync(client, "IO/EndTerm", "true", retain: true);
        await _host.WaitForAsync(() => (Olat() & 0x80) == 0 && (Olat() & 0b100) != 0, "DO1 and the bias terminator on the MCP23008");
        Assert.True(State().GetProperty("pins").TryGetProperty("16", out _), "the heartbeat LED pin");
    }

    [Fact]
    public async Task Zone_tests_store_reports_that_can_be_listed_and_fetched()
    {
        var client = await _host.ConnectMqttAsync();
        string me = client.Options.ClientId;
        var received = await ProgramHost.CollectAsync(client, "#");
        string Get(string topic) { lock (received) return received.GetValueOrDefault(topic, ""); }
        await ProgramHost.PublishAsync(client, "Zones/1/Dev1/Status", "1", retain: true);
        await ProgramHost.PublishAsync(client, "Devices/Dev1/Settings/DmpAEn", "true", retain: true);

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
        Assert.Equal(new[] { false, true }, reports.EnumerateArray().Select(r => r.GetProperty("Passed").GetBoolean()));

        long id = reports[0].GetProperty("Id").GetInt64();
        await ProgramHost.PublishAsync(client, "FdcReports/Get", id.ToString());
        await _host.WaitForAsync(() => Get($"{me}/FdcReports/Get_Response") != "", "the report");
        var report = JsonDocument.Parse(Get($"{me}/FdcReports/Get_Response")).RootElement;
        Assert.Equal("Stairs", report.GetProperty("Document").GetProperty("ZoneName").GetString());
        var pdf = Convert.FromBase64String(report.GetProperty("Pdf").GetString()!);
        Assert.Equal("%PDF-", System.Text.Encoding.ASCII.GetString(pdf, 0, 5));
    }

    [Fact]
    public async Task A_test_schedule_is_armed_again_after_a_restart()
    {
        var client = await _host.ConnectMqttAsync();
        await ProgramHost.PublishAsync(client, "Zones/1/TestSchedule", "{\"weeks\":1,\"days\":[0],\"hours\":3,\"minutes\":0}", retain: true);
        await _host.WaitForAsync(() => _host.QueryAppDb("SELECT Payload FROM Mqtt WHERE Topic = 'Zones/1/NextTest';")?.StartsWith("Monday") == true
            || _host.Log.Contains("Zone:1 Weeks:1"), "the armed schedule");
        await ProgramHost.PublishAsync(client, "App/Save", "1");
        await Task.Delay(500);

        await _host.StopAsync();
        await _host.StartAsync();
        await _host.WaitForAsync(() => _host.Log.Contains("Zone:1 Weeks:1"), "the schedule armed after the restart");
    }
}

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

        await ProgramHost.PublishAsync(client, "Zones/1/7/Status", "1", retain: true);
        await ProgramHost.PublishAsync(client, "Zones/1/8/Status", "3", retain: true);
        // Active high drives DO1 on an alarm, active low drives DO2 off.
        await _host.WaitForAsync(() => Get("Zones/1/Status") == "3" && Get("IO/DO1") == "true" && Get("IO/DO2") == "false", "the damper alarm");

        await ProgramHost.PublishAsync(client, "Zones/1/7/Status", "2", retain: true);
        await _host.WaitForAsync(() => Get("Zones/1/Status") == "4", "sensor and damper alarm");

        await ProgramHost.PublishAsync(client, "Zones/1/7/Status", "1", retain: true);
        await ProgramHost.PublishAsync(client, "Zones/1/8/Status", "1", retain: true);
        await _host.WaitForAsync(() => Get("Zones/1/Status") == "1" && Get("IO/DO1") == "false" && Get("IO/DO2") == "true", "the zone back to OK");
    }
}
