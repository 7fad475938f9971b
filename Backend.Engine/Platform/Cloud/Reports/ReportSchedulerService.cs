/*
 * Runs scheduled PDF reports for the Cloud app type and answers report commands sent over MQTT.
 * ExecuteAsync waits for the MQTT server, creates the repository and generator, subscribes to
 * intercepted publishes and loads one WeeklyTrigger per enabled report into _reportTriggers, keyed
 * by report ID. When a trigger fires, ExecuteReport re-reads the report, builds the PDF, mails it
 * through SendGrid, then stores and publishes LastRun, LastStatus and NextRun as retained topics.
 * Topics under "Reports/" create, update, delete, enable, execute and list reports; create, update
 * and enable end in a full reload of the triggers. Replies to a single client go to
 * "{clientId}/Reports/..._Response".
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Backend.Engine.Api.SendGrid;
using Backend.Engine.Control;
using Backend.Engine.Platform.Cloud.Reports.Templates;
using Microsoft.Extensions.Hosting;
using MQTTnet;
using MQTTnet.Server;
using Shared.Database;

namespace Backend.Engine.Platform.Cloud.Reports;

public class ReportSchedulerService : BackgroundService
{
    /// <summary>
    /// Holds the live trigger for each scheduled report ID; a reload disposes and replaces every
    /// entry, and the dictionary itself is the lock object that keeps reloads one at a time.
    /// </summary>
    private readonly ConcurrentDictionary<int, WeeklyTrigger> _reportTriggers = new();
    private readonly AppDb _appDb;
    private readonly HistoryDb _historyDb;
    private readonly SendGridService _sendGridService;
    private readonly MqttServer _mqttServer;
    private readonly string _dbPath;
    /// <summary>
    /// Both stay null until ExecuteAsync passes its checks, so every later use goes through ?. and
    /// quietly does nothing before then or on non-Cloud apps.
    /// </summary>
    private ReportRepository? _repository;
    private ReportGenerator? _generator;

    public ReportSchedulerService(AppDb appDb, HistoryDb historyDb, SendGridService sendGridService, MqttServer mqttServer)
    {
        _appDb = appDb;
        _historyDb = historyDb;
        _sendGridService = sendGridService;
        _mqttServer = mqttServer;
        
        // With APP_PATH unset the database ends up at "Apps/Cloud/reports.db".
        string appPath = Environment.GetEnvironmentVariable("APP_PATH") ?? "Apps/Cloud";
        // A file of its own: AppDb keeps app.db in memory and writes its copy over the file on save.
        _dbPath = Path.Combine(appPath, "reports.db");
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Polls every 500 ms; a cancelled token makes Task.Delay throw, which ends ExecuteAsync
        // before anything is set up.
        while (!_mqttServer.IsStarted && !stoppingToken.IsCancellationRequested)
        {
            await Task.Delay(500, stoppingToken);
        }

        // Other app types return here, so the handler is never attached and no trigger is ever
        // created.
        if (!_appDb.Get("App/Type").Equals("Cloud"))
        {
            return;
        }

        // The wait loop can also end through cancellation, so setup is skipped in that case.
        if (stoppingToken.IsCancellationRequested)
        {
            return;
        }

        _repository = new ReportRepository(_appDb, _dbPath);
        _generator = new ReportGenerator(_appDb, _historyDb);

        // Attached only after the repository exists, so commands that arrive from now on find it
        // set.
        _mqttServer.InterceptingPublishAsync += HandleMqttMessage;

        await LoadReportSchedules();

        Console.WriteLine("[ReportScheduler] Started.");

        // Keeps the service alive; all real work happens in trigger callbacks and the MQTT
        // handler.
        while (!stoppingToken.IsCancellationRequested)
        {
            await Task.Delay(60000, stoppingToken);
        }
    }

    private async Task LoadReportSchedules()
    {
        // One reload at a time, so no reload's triggers are left running undisposed
        lock (_reportTriggers)
        {
            // Disposing before Clear stops the old timers, so a reload cannot leave two triggers
            // firing for one report.
            foreach (var trigger in _reportTriggers.Values)
            {
                trigger.Dispose();
            }
            _reportTriggers.Clear();

            // Without a repository the map stays empty and nothing is scheduled.
            if (_repository == null) return;

            var enabledReports = _repository.GetEnabledReports();
            foreach (var report in enabledReports)
            {
                CreateTriggerForReport(report);
            }

            Console.WriteLine($"[ReportScheduler] Loaded {enabledReports.Count} scheduled reports.");
        }
        // The body has no awaits; returning a task lets callers discard it with "_ =" like the
        // other fire-and-forget calls.
        await Task.CompletedTask;
    }

    private void CreateTriggerForReport(ReportConfig config)
    {
        try
        {
            // The schedule is stored as a JSON string; a stored literal "null" yields null and is
            // rejected below.
            var schedule = JsonSerializer.Deserialize<ReportSchedule>(config.Schedule, 
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            if (schedule == null)
            {
                Console.WriteLine($"[ReportScheduler] Invalid schedule for report {config.Id}");
                return;
            }

            // Only the ID is captured, and the run happens on the thread pool so the trigger's
            // callback returns at once; ExecuteReport re-reads the config, so edits to name or
            // recipients apply without a reload, but schedule edits need one.
            var trigger = new WeeklyTrigger(() => 
            {
                _ = Task.Run(() => ExecuteReport(config.Id));
            });

            // Any other value, including a missing frequency, takes the weekly branch.
            if (schedule.Frequency == "daily")
            {
                // Trigger at Hours:Minutes on all days of the week
                trigger.Start(Enum.GetValues<DayOfWeek>(), new TimeSpan(schedule.Hours, schedule.Minutes, 0), 1);
            }
            else
            {
                // Weekly - convert from 0-6 (Endatix) to DayOfWeek
                // Endatix: 0=Monday, 1=Tuesday, ..., 6=Sunday
                // DayOfWeek: Monday=1, Tuesday=2, ..., Sunday=0
                // So: Endatix 0 (Monday) = DayOfWeek 1, Endatix 6 (Sunday) = DayOfWeek 0
                var daysOfWeek = schedule.Days
                    .Select(d => (DayOfWeek)((d + 1) % 7))
                    .ToList();

                // With an empty Days list nothing is stored, so the report gets no trigger and no
                // NextRun is published.
                if (daysOfWeek.Count == 0)
                {
                    Console.WriteLine($"[ReportScheduler] No days specified for report {config.Id}");
                    return;
                }

                // Unlike the daily branch, which passes 1, the weekly branch passes the configured
                // Weeks value.
                trigger.Start(daysOfWeek, new TimeSpan(schedule.Hours, schedule.Minutes, 0), schedule.Weeks);
            }

            // The indexer overwrites any entry already held for this ID.
            _reportTriggers[config.Id] = trigger;

            // NextRun is persisted and also published retained, as local time in "yyyy-MM-dd
            // HH:mm" form.
            _repository?.UpdateNextRun(config.Id, trigger.NextRun);
            PublishToMqtt($"Reports/{config.Id}/NextRun", trigger.NextRun.ToString("yyyy-MM-dd HH:mm"));

            Console.WriteLine($"[ReportScheduler] Scheduled report '{config.Name}' (ID: {config.Id}) for {trigger.NextRun:yyyy-MM-dd HH:mm}");
        }
        catch (Exception ex)
        {
            // A bad schedule only skips this report; the reload loop continues with the others.
            Console.WriteLine($"[ReportScheduler] Error creating trigger for report {config.Id}: {ex.Message}");
        }
    }

    private async Task ExecuteReport(int reportId)
    {
        Console.WriteLine($"[ReportScheduler] Executing report {reportId}...");

        try
        {
            // Re-checking Enabled here means a manual Execute of a disabled report is refused as
            // well.
            var config = _repository?.GetReportById(reportId);
            if (config == null || !config.Enabled)
            {
                Console.WriteLine($"[ReportScheduler] Report {reportId} not found or disabled");
                return;
            }

            var pdfBytes = _generator?.GenerateReport(config);
            // A null result (no generator) and an empty array are both treated as a failed
            // generation, and no mail is sent.
            if (pdfBytes == null || pdfBytes.Length == 0)
            {
                Console.WriteLine($"[ReportScheduler] Failed to generate PDF for report {reportId}");
                return;
            }

            // A stored "null" becomes an empty list and stops the run at the next check.
            var recipients = JsonSerializer.Deserialize<List<Recipient>>(config.Recipients, 
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new List<Recipient>();

            if (recipients.Count == 0)
            {
                Console.WriteLine($"[ReportScheduler] No recipients for report {reportId}");
                return;
            }

            var emailRequest = new EmailRequest
            {
                Title = $"Scheduled Report: {config.Name}",
                Description = $"Please find attached your scheduled report generated on {DateTime.Now:yyyy-MM-dd HH:mm}.",
                Recipients = recipients,
                Attachments = new List<EmailAttachment>
                {
                    new EmailAttachment
                    {
                        // For a name "Sales/Weekly" this gives "Sales_Weekly_yyyyMMdd_HHmm.pdf"
                        // with the current local time.
                        FileName = SanitizeFileName($"{config.Name}_{DateTime.Now:yyyyMMdd_HHmm}.pdf"),
                        Content = pdfBytes,
                        MimeType = "application/pdf"
                    }
                }
            };

            var result = await _sendGridService.SendEmail(emailRequest);

            // LastRun is written whether or not sending succeeded; LastStatus carries the outcome.
            _repository?.UpdateLastRun(reportId, DateTime.Now);
            PublishToMqtt($"Reports/{reportId}/LastRun", DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            PublishToMqtt($"Reports/{reportId}/LastStatus", result.Success ? "success" : "failed");

            // Read after sending, so the published NextRun is whatever the trigger reports at this
            // moment; manual runs also refresh it.
            if (_reportTriggers.TryGetValue(reportId, out var trigger))
            {
                _repository?.UpdateNextRun(reportId, trigger.NextRun);
                PublishToMqtt($"Reports/{reportId}/NextRun", trigger.NextRun.ToString("yyyy-MM-dd HH:mm"));
            }

            Console.WriteLine($"[ReportScheduler] Report {reportId} completed: {(result.Success ? "Success" : "Failed - " + result.Message)}");
        }
        catch (Exception ex)
        {
            // "error" marks an exception, distinct from "failed", which means SendGrid reported no
            // success.
            Console.WriteLine($"[ReportScheduler] Error executing report {reportId}: {ex.Message}");
            PublishToMqtt($"Reports/{reportId}/LastStatus", "error");
        }
    }

    /// <summary>
    /// Every intercepted publish passes through here; matching work is started without awaiting so
    /// the broker is not held up, and the message itself is left untouched.
    /// </summary>
    private Task HandleMqttMessage(InterceptingPublishEventArgs eventArgs)
    {
        var topic = eventArgs.ApplicationMessage.Topic;
        var payload = Shared.Tools.Conversion.ByteToString(eventArgs.ApplicationMessage.Payload);

        if (topic == "Reports/Reload")
        {
            _ = LoadReportSchedules();
            return Task.CompletedTask;
        }

        // Exact topics are tested before suffix tests; "Reports/Reload" and "Reports/Create" end
        // in none of the suffixes, so they cannot be caught by them.
        if (topic.StartsWith("Reports/") && topic.EndsWith("/Execute"))
        {
            var parts = topic.Split('/');
            // Exactly three segments with a numeric middle: "Reports/12/Execute" runs report 12,
            // while "Reports/x/12/Execute" is ignored.
            if (parts.Length == 3 && int.TryParse(parts[1], out var reportId))
            {
                Console.WriteLine($"[ReportScheduler] Manual trigger for report {reportId}");
                _ = ExecuteReport(reportId);
            }
            return Task.CompletedTask;
        }

        if (topic == "Reports/Create" && !string.IsNullOrEmpty(payload))
        {
            try
            {
                var newReport = JsonSerializer.Deserialize<ReportConfig>(payload, 
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                if (newReport != null)
                {
                    // newId prints empty when the repository is not yet set.
                    var newId = _repository?.CreateReport(newReport);
                    Console.WriteLine($"[ReportScheduler] Created new report with ID: {newId}");
                    _ = LoadReportSchedules();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ReportScheduler] Error creating report: {ex.Message}");
            }
            return Task.CompletedTask;
        }

        if (topic.StartsWith("Reports/") && topic.EndsWith("/Delete"))
        {
            var parts = topic.Split('/');
            if (parts.Length == 3 && int.TryParse(parts[1], out var reportId))
            {
                // Deletion drops the trigger directly instead of reloading all schedules.
                _repository?.DeleteReport(reportId);
                
                if (_reportTriggers.TryRemove(reportId, out var trigger))
                {
                    trigger.Dispose();
                }
                
                Console.WriteLine($"[ReportScheduler] Deleted report {reportId}");
            }
            return Task.CompletedTask;
        }

        if (topic.StartsWith("Reports/") && topic.EndsWith("/Enabled"))
        {
            var parts = topic.Split('/');
            if (parts.Length == 3 && int.TryParse(parts[1], out var reportId))
            {
                // Only "1" or "true" in any case enables; any other payload, including "yes" or
                // empty, disables.
                var enabled = payload == "1" || payload.ToLower() == "true";
                _repository?.SetEnabled(reportId, enabled);
                
                // The reload adds a trigger for a newly enabled report and drops the one for a
                // disabled report.
                _ = LoadReportSchedules();
                Console.WriteLine($"[ReportScheduler] Report {reportId} enabled: {enabled}");
            }
            return Task.CompletedTask;
        }
        
        if (topic == "Reports/SendInstant" && !string.IsNullOrEmpty(payload))
        {
            // The sender's client ID selects the reply topic.
            var clientId = eventArgs.ClientId;
            _ = ExecuteInstantReport(payload, clientId);
            return Task.CompletedTask;
        }
        
        if (topic == "Reports/GetAll")
        {
            var clientId = eventArgs.ClientId;
            _ = SendAllReports(clientId);
            return Task.CompletedTask;
        }

        if (topic.StartsWith("Reports/") && topic.EndsWith("/Update") && !string.IsNullOrEmpty(payload))
        {
            var parts = topic.Split('/');
            if (parts.Length == 3 && int.TryParse(parts[1], out var reportId))
            {
                try
                {
                    var updateReport = JsonSerializer.Deserialize<ReportConfig>(payload, 
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                    if (updateReport != null)
                    {
                        // The ID in the topic overrides any ID inside the payload.
                        updateReport.Id = reportId;
                        _repository?.UpdateReport(updateReport);
                        Console.WriteLine($"[ReportScheduler] Updated report {reportId}");
                        _ = LoadReportSchedules();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[ReportScheduler] Error updating report {reportId}: {ex.Message}");
                }
            }
            return Task.CompletedTask;
        }

        return Task.CompletedTask;
    }

    private async Task SendAllReports(string clientId)
    {
        try
        {
            var reports = _repository?.GetAllReports() ?? new List<ReportConfig>();
            // Replies use camelCase names, while incoming JSON is read case-insensitively.
            var json = JsonSerializer.Serialize(reports, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
            
            // Reply goes to a topic under the requesting client's ID and is not retained.
            var topic = $"{clientId}/Reports/GetAll_Response";
            var message = new MqttApplicationMessageBuilder()
                .WithTopic(topic)
                .WithPayload(json)
                .WithRetainFlag(false)
                .Build();
            
            await _mqttServer.InjectApplicationMessage(new InjectedMqttApplicationMessage(message));
            Console.WriteLine($"[ReportScheduler] Sent {reports.Count} reports to {clientId}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ReportScheduler] Error sending reports: {ex.Message}");
        }
    }

    private async Task ExecuteInstantReport(string payload, string clientId)
    {
        Console.WriteLine("[ReportScheduler] Processing instant report request...");
        
        try
        {
            // Instant reports never touch the repository and use ZoneSummaryTemplate directly
            // instead of the generator.
            var request = JsonSerializer.Deserialize<InstantReportRequest>(payload, 
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            if (request == null)
            {
                Console.WriteLine("[ReportScheduler] Invalid instant report request");
                await PublishInstantReportResponse(clientId, false, "Invalid request format");
                return;
            }

            if (request.Recipients.Count == 0)
            {
                Console.WriteLine("[ReportScheduler] No recipients specified");
                await PublishInstantReportResponse(clientId, false, "No recipients selected");
                return;
            }

            var reportData = new ReportData
            {
                ReportName = request.Title,
                Description = request.Description,
                GeneratedAt = DateTime.Now,
                GeneratedBy = "User"
            };

            // Zone and device rows are read from the current AppDb values at request time.
            reportData.Zones = FetchZoneData();
            reportData.Devices = FetchDeviceData();

            var template = new ZoneSummaryTemplate();
            var pdfBytes = template.Generate(reportData);

            if (pdfBytes.Length == 0)
            {
                Console.WriteLine("[ReportScheduler] Failed to generate PDF");
                await PublishInstantReportResponse(clientId, false, "Failed to generate PDF");
                return;
            }

            var recipients = request.Recipients.Select(r => new Recipient 
            { 
                Name = r.Name, 
                Email = r.Email 
            }).ToList();

            var emailRequest = new EmailRequest
            {
                Title = request.Title,
                Description = request.Description,
                Recipients = recipients,
                UseTestAttachment = false,
                Attachments = new List<EmailAttachment>
                {
                    new EmailAttachment
                    {
                        FileName = SanitizeFileName($"{request.Title}_{DateTime.Now:yyyyMMdd_HHmm}.pdf"),
                        Content = pdfBytes,
                        MimeType = "application/pdf"
                    }
                }
            };

            var result = await _sendGridService.SendEmail(emailRequest);

            // The requester gets a reply on every path, including the error path below.
            await PublishInstantReportResponse(clientId, result.Success, result.Message);
            Console.WriteLine($"[ReportScheduler] Instant report sent: {(result.Success ? "Success" : "Failed - " + result.Message)}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ReportScheduler] Error processing instant report: {ex.Message}");
            await PublishInstantReportResponse(clientId, false, $"Error: {ex.Message}");
        }
    }

    private async Task PublishInstantReportResponse(string clientId, bool success, string message)
    {
        // Property names follow the variable names, giving {"success":...,"message":...}.
        var response = new { success, message };
        var json = JsonSerializer.Serialize(response);
        
        var topic = $"{clientId}/Reports/SendInstant_Response";
        var msg = new MqttApplicationMessageBuilder()
            .WithTopic(topic)
            .WithPayload(json)
            .WithRetainFlag(false)
            .Build();
        
        await _mqttServer.InjectApplicationMessage(new InjectedMqttApplicationMessage(msg));
    }

    private List<ZoneReportData> FetchZoneData()
    {
        var zones = new List<ZoneReportData>();
        // "+" matches one segment, so "Zones/3/Name" yields zone ID "3"; keys with any other
        // segment count are skipped below.
        var zoneKeys = _appDb.GetWithPattern("Zones/+/Name");
        
        foreach (var kvp in zoneKeys)
        {
            var parts = kvp.Key.Split('/');
            if (parts.Length != 3) continue;
            
            var zoneId = parts[1];
            var status = _appDb.Get($"Zones/{zoneId}/Status");
            var mode = _appDb.Get($"Zones/{zoneId}/Mode");
            // Each zone rescans all Devices/+/Zone entries and counts those whose value equals
            // this zone ID.
            var deviceCount = _appDb.GetWithPattern("Devices/+/Zone").Count(z => z.Value == zoneId);

            zones.Add(new ZoneReportData
            {
                Id = zoneId,
                Name = kvp.Value,
                Status = status,
                Mode = mode,
                DeviceCount = deviceCount
            });
        }

        // Ordinal string order, so zone "10" sorts before "2".
        return zones.OrderBy(z => z.Id).ToList();
    }

    private List<DeviceReportData> FetchDeviceData()
    {
        var devices = new List<DeviceReportData>();
        var deviceKeys = _appDb.GetWithPattern("Devices/+/Name");
        
        foreach (var kvp in deviceKeys)
        {
            var parts = kvp.Key.Split('/');
            if (parts.Length != 3) continue;
            
            var deviceId = parts[1];
            var zone = _appDb.Get($"Devices/{deviceId}/Zone");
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

        // Grouped by zone value first, then by device ID, both as strings.
        return devices.OrderBy(d => d.Zone).ThenBy(d => d.Id).ToList();
    }

    private void PublishToMqtt(string topic, string payload)
    {
        var message = new MqttApplicationMessageBuilder()
            .WithTopic(topic)
            .WithPayload(payload)
            .WithRetainFlag(true)
            .Build();
        
        // The returned task is not awaited; callers continue right away.
        _mqttServer.InjectApplicationMessage(new InjectedMqttApplicationMessage(message));
    }

    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // RemoveEmptyEntries collapses a run of invalid characters into one underscore and drops
        // them at the ends: "a//b.pdf" becomes "a_b.pdf".
        return string.Join("_", name.Split(invalid, StringSplitOptions.RemoveEmptyEntries));
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // Unsubscribing first stops new reloads and runs from starting while triggers are
        // disposed; base.StopAsync then cancels the token that ends ExecuteAsync.
        _mqttServer.InterceptingPublishAsync -= HandleMqttMessage;
        
        foreach (var trigger in _reportTriggers.Values)
        {
            trigger.Dispose();
        }
        _reportTriggers.Clear();

        await base.StopAsync(cancellationToken);
        Console.WriteLine("[ReportScheduler] Stopped.");
    }
}
