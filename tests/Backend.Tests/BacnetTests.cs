/*
 * Starts the Factory app with App/BACnetEnabled "true" or "false" and collects what arrives under
 * Bacnet/. When enabled, the test waits for three different Bacnet/TestValue/Out payloads, then
 * checks that each of them and each of the 100 Bacnet/AI_ topics ends in " °C". When disabled, no
 * Bacnet message and no start line may appear.
 */
using Xunit;

namespace Backend.Tests;

/// <summary>
/// Job 24: with App/BACnetEnabled "true" the BACnet device is built and its values published.
/// </summary>
public class BacnetTests
{
    [Fact]
    public async Task Enabled_bacnet_publishes_moving_values_with_readable_units()
    {
        await using var host = await new ProgramHost("Factory", ("App/BACnetEnabled", "true")).StartAsync();
        var client = await host.ConnectMqttAsync();
        var seen = new List<string>();
        var received = await ProgramHost.CollectAsync(client, "Bacnet/#");
        await host.WaitForAsync(() =>
        {
            lock (received)
            {
                // Only new payloads are added, so the wait ends after three distinct values. This
                // shows that the value changes rather than being published once.
                if (received.TryGetValue("Bacnet/TestValue/Out", out var value) && !seen.Contains(value)) seen.Add(value);
                return seen.Count >= 3;
            }
        }, "moving Bacnet/TestValue/Out values");

        Assert.All(seen, value => Assert.EndsWith(" °C", value));
        Assert.Contains("[BacnetExport] Initialized 100 analog inputs.", host.Log);
        lock (received)
        {
            var analogInputs = received.Keys.Where(topic => topic.StartsWith("Bacnet/AI_")).ToList();
            Assert.Equal(100, analogInputs.Count);
            Assert.All(analogInputs, topic => Assert.EndsWith(" °C", received[topic]));
        }
    }

    [Fact]
    public async Task Without_App_BACnetEnabled_nothing_bacnet_is_published()
    {
        await using var host = await new ProgramHost("Factory", ("App/BACnetEnabled", "false")).StartAsync();
        var client = await host.ConnectMqttAsync();
        var received = await ProgramHost.CollectAsync(client, "Bacnet/#");
        // Absence cannot be awaited, so the program gets a fixed two seconds to publish before the
        // check.
        await Task.Delay(2000);
        lock (received) Assert.Empty(received);
        Assert.DoesNotContain("[BacnetExport] started.", host.Log);
    }
}
