/*
 * Builds a report by looking up the template for the config's report type, deserializing the
 * config's JSON data settings, collecting the requested zone, device and test-result lists from
 * AppDb keys, and handing the resulting ReportData to the template to turn into bytes. Each fetch
 * scans the "Name" keys under Zones or Devices, takes the id from the middle key segment, and
 * reads that id's sibling keys. Sections the data settings do not ask for are left unset on
 * ReportData.
 */
using Shared.Database;
using Backend.Engine.Platform.Cloud.Reports.Templates;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Backend.Engine.Platform.Cloud.Reports;

/// <summary>
/// Builds report bytes from AppDb keys through the template picked by ReportType. Only
/// "zone_summary" is registered.
/// </summary>
public class ReportGenerator
{
    private readonly AppDb _appDb;
    private readonly HistoryDb _historyDb;
    /// <summary>
    /// Keyed by report type with the default ordinal, case-sensitive comparer, so "Zone_Summary" is
    /// rejected as unknown.
    /// </summary>
    private readonly Dictionary<string, IReportTemplate> _templates;

    public ReportGenerator(AppDb appDb, HistoryDb historyDb)
    {
        _appDb = appDb;
        _historyDb = historyDb;
        _templates = new Dictionary<string, IReportTemplate>
        {
            ["zone_summary"] = new ZoneSummaryTemplate()
        };
    }

    /// <summary>
    /// The template is looked up before any data is read, so an unknown type throws without
    /// touching the database.
    /// </summary>
    public byte[] GenerateReport(ReportConfig config)
    {
        // Logic to gather data
        if (!_templates.TryGetValue(config.ReportType, out var template))
            throw new ArgumentException($"Unknown report type: {config.ReportType}");

        var data = FetchReportData(config);
        return template.Generate(data);
    }

    /// <summary>
    /// Yields the registered report types, currently just "zone_summary".
    /// </summary>
    public IEnumerable<string> GetAvailableTemplates() => _templates.Keys;

    private ReportData FetchReportData(ReportConfig config)
    {
        // Property names match case-insensitively, and JSON "null" falls back to a default config.
        // Malformed JSON throws.
        var dataConfig = JsonSerializer.Deserialize<ReportDataConfig>(config.DataConfig, new JsonSerializerOptions 
        { 
            PropertyNameCaseInsensitive = true 
        }) ?? new ReportDataConfig();

        // GeneratedAt is local time, and a null CreatedBy is reported as "System".
        var data = new ReportData
        {
            ReportName = config.Name,
            GeneratedAt = DateTime.Now,
            GeneratedBy = config.CreatedBy ?? "System"
        };

        // Fetch zone data
        if (dataConfig.ReportSections.Contains("zones") || dataConfig.ReportSections.Contains("summary"))
        {
            // Both the "zones" and "summary" sections need the zone list, so either one triggers
            // this fetch.
            data.Zones = FetchZoneData(dataConfig.Zones);
        }

        // Fetch device data
        if (dataConfig.IncludeDevices || dataConfig.ReportSections.Contains("devices"))
        {
            // Devices are filtered by the same zone list as the zones section.
            data.Devices = FetchDeviceData(dataConfig.Zones);
        }

        // Fetch test results
        if (dataConfig.IncludeTestResults)
        {
            data.TestResults = FetchTestResults(dataConfig.HistoryDays);
        }

        return data;
    }

    private List<ZoneReportData> FetchZoneData(List<string> zoneIds)
    {
        var zones = new List<ZoneReportData>();
        // Keys that do not split into exactly three segments are skipped below.
        var allZoneNames = _appDb.GetWithPattern("Zones/+/Name");

        foreach (var kvp in allZoneNames)
        {
            var parts = kvp.Key.Split('/');
            if (parts.Length != 3) continue;

            // A null or empty filter, or one containing "all", keeps every zone. For example,
            // ["2","5"] keeps only zones 2 and 5.
            var zoneId = parts[1];
            
            // Filter by zone IDs if specified
            if (zoneIds != null && zoneIds.Count > 0 && !zoneIds.Contains("all") && !zoneIds.Contains(zoneId))
                continue;

            var status = _appDb.Get($"Zones/{zoneId}/Status");
            var mode = _appDb.Get($"Zones/{zoneId}/Mode");
            var lastTest = _appDb.Get($"Zones/{zoneId}/LastTest");
            // Counts devices whose Zone value equals this id string exactly.
            var deviceCount = _appDb.GetWithPattern($"Devices/+/Zone").Count(d => d.Value == zoneId);

            zones.Add(new ZoneReportData
            {
                Id = zoneId,
                Name = kvp.Value,
                Status = status,
                Mode = mode,
                LastTest = TryParseDateTime(lastTest),
                DeviceCount = deviceCount
            });
        }

        // Ids sort as strings, so "1", "10", "2" stay in that order.
        return zones.OrderBy(z => z.Id).ToList();
    }

    private List<DeviceReportData> FetchDeviceData(List<string> zoneIds)
    {
        var devices = new List<DeviceReportData>();
        var allDeviceNames = _appDb.GetWithPattern("Devices/+/Name");

        foreach (var kvp in allDeviceNames)
        {
            var parts = kvp.Key.Split('/');
            if (parts.Length != 3) continue;

            var deviceId = parts[1];
            // The filter is matched against the device's Zone value, not its id. A device without
            // a Zone value is dropped whenever a filter applies.
            var zone = _appDb.Get($"Devices/{deviceId}/Zone");

            // Filter by zone IDs if specified
            if (zoneIds != null && zoneIds.Count > 0 && !zoneIds.Contains("all") && !zoneIds.Contains(zone))
                continue;

            var health = _appDb.Get($"Devices/{deviceId}/Health");
            var location = _appDb.Get($"Devices/{deviceId}/Location");

            devices.Add(new DeviceReportData
            {
                Id = deviceId,
                Name = kvp.Value,
                Zone = zone,
                Health = health,
                Location = location
            });
        }

        // Sorted by zone string, then id string, which groups the devices by zone.
        return devices.OrderBy(d => d.Zone).ThenBy(d => d.Id).ToList();
    }

    /// <summary>
    /// Keeps zones with a TestStatus whose LastTest parses to no earlier than now minus historyDays
    /// (30 means the last 30 days). Results are newest first.
    /// </summary>
    private List<TestResultData> FetchTestResults(int historyDays)
    {
        var results = new List<TestResultData>();
        
        // Scans every zone's Name key and ignores the zone filter, so test results cover all
        // zones.
        var allZoneNames = _appDb.GetWithPattern("Zones/+/Name");

        foreach (var kvp in allZoneNames)
        {
            var parts = kvp.Key.Split('/');
            if (parts.Length != 3) continue;

            var zoneId = parts[1];
            var testStatus = _appDb.Get($"Zones/{zoneId}/TestStatus");
            var lastTest = _appDb.Get($"Zones/{zoneId}/LastTest");

            if (!string.IsNullOrEmpty(testStatus))
            {
                var parsedLastTest = TryParseDateTime(lastTest);
                // A zone with no parsable LastTest is dropped. For example, historyDays 7 at noon
                // on the 10th keeps tests from noon on the 3rd onward, and 0 keeps only tests
                // stamped now or later.
                if (parsedLastTest.HasValue && parsedLastTest.Value >= DateTime.Now.AddDays(-historyDays))
                {
                    results.Add(new TestResultData
                    {
                        ZoneId = zoneId,
                        ZoneName = kvp.Value,
                        TestDate = parsedLastTest.Value,
                        Result = testStatus
                    });
                }
            }
        }

        return results.OrderByDescending(r => r.TestDate).ToList();
    }

    /// <summary>
    /// Null or empty gives null. Parsing uses the current culture.
    /// </summary>
    private static DateTime? TryParseDateTime(string value)
    {
        if (string.IsNullOrEmpty(value))
            return null;
        
        // Unparsable text also gives null, so a bad timestamp shows as no LastTest instead of
        // failing the report.
        if (DateTime.TryParse(value, out var result))
            return result;
        
        return null;
    }
}
