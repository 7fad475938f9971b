using System.Collections.Concurrent;
using System.Text.Json;
using Backend.Engine.Platform.Cloud.Reports;
using Backend.Engine.Platform.Cloud.Reports.Templates;
using MQTTnet;
using MQTTnet.Server;
using Shared.Database;

namespace Backend.Engine.Platform.FunctionFdc;

/// <summary>
/// Stores a report with its PDF for every zone test that ends passed or failed, and answers the
/// report requests over MQTT the way Reports/GetAll is answered: on {clientId}/{topic}_Response.
/// </summary>
public class FdcTestReportService
{
    private readonly AppDb _appDb;
    private readonly MqttServer _mqttServer;
    private readonly ConcurrentDictionary<string, DateTimeOffset> _testsStarted = new();

    public FdcTestReportService(AppDb appDb, MqttServer mqttServer)
    {
        _appDb = appDb;
        _mqttServer = mqttServer;
    }

    /// <summary>
    /// FdcReports/GetAll lists the reports, FdcReports/Get (payload: id) gives one with its PDF as
    /// base64, FdcReports/GetIncludedZones and FdcReports/SetIncludedZones (payload: JSON array of
    /// zone ids) read and set the zones that get reports. True only for these topics.
    /// </summary>
    public bool HandleMqttRequest(string topic, string payload, string clientId)
    {
        object? response;
        switch (topic)
        {
            case "FdcReports/GetAll":
                response = _appDb.GetFdcTestReportSummaries();
                break;
            case "FdcReports/Get":
                var report = long.TryParse(payload, out var id) ? _appDb.GetFdcTestReport(id) : null;
                response = report is null ? null : new { report.Id, report.Document, Pdf = Convert.ToBase64String(report.PdfBytes) };
                break;
            case "FdcReports/GetIncludedZones":
                response = _appDb.GetFdcIncludedReportZones();
                break;
            case "FdcReports/SetIncludedZones":
                try
                {
                    _appDb.SetFdcIncludedReportZones(JsonSerializer.Deserialize<List<string>>(payload) ?? new List<string>());
                }
                catch (JsonException)
                {
                    Console.WriteLine($"[FdcTestReport] Invalid zone list: {payload}");
                }
                response = _appDb.GetFdcIncludedReportZones();
                break;
            default:
                return false;
        }

        var message = new MqttApplicationMessageBuilder()
            .WithTopic($"{clientId}/{topic}_Response")
            .WithPayload(JsonSerializer.Serialize(response))
            .Build();
        _ = _mqttServer.InjectApplicationMessage(new InjectedMqttApplicationMessage(message));
        return true;
    }

    /// <summary>
    /// "2" starts a test; "1" (passed) or "4" (failed) ends it with a stored report, "5" (aborted)
    /// without one. Where zones are selected, only those get reports.
    /// </summary>
    public void OnZoneTestStatusChanged(string zoneId, string payload)
    {
        if (payload == "2")
        {
            _testsStarted[zoneId] = DateTimeOffset.Now;
            return;
        }
        if (payload is not ("1" or "4" or "5") || !_testsStarted.TryRemove(zoneId, out var startedAt) || payload == "5")
            return;

        var included = _appDb.GetFdcIncludedReportZones();
        if (included.Count > 0 && !included.Contains(zoneId))
            return;

        var document = new FdcTestReportDocument
        {
            ZoneId = zoneId,
            ZoneName = _appDb.Get($"Zones/{zoneId}/Name"),
            Passed = payload == "1",
            StartedAt = startedAt,
            CompletedAt = DateTimeOffset.Now,
            TimeZoneId = TimeZoneInfo.Local.Id
        };
        var pdf = new ZoneSummaryTemplate().Generate(new ReportData
        {
            ReportName = $"Zone test: {document.ZoneName}",
            Description = document.Passed ? "The zone test passed." : "The zone test failed.",
            GeneratedAt = DateTime.Now,
            GeneratedBy = "Fire damper central",
            Zones = new List<ZoneReportData>
            {
                new()
                {
                    Id = zoneId,
                    Name = document.ZoneName,
                    Status = _appDb.Get($"Zones/{zoneId}/Status"),
                    Mode = _appDb.Get($"Zones/{zoneId}/Mode"),
                    LastTest = document.CompletedAt.LocalDateTime
                }
            },
            TestResults = new List<TestResultData>
            {
                new() { ZoneId = zoneId, ZoneName = document.ZoneName, TestDate = document.CompletedAt.LocalDateTime, Result = payload }
            }
        });
        long reportId = _appDb.CreateFdcTestReport(document, pdf);
        Console.WriteLine($"[FdcTestReport] Zone {zoneId} test {(document.Passed ? "passed" : "failed")}, report {reportId} stored.");
    }
}
