/*
 * Gathers facts about the host (CPU, OS, RAM, disk, network, clock and two database metric sets)
 * and publishes each one as a retained MQTT message on its own topic, sending a topic again only
 * when its text changes. The constructor reads the slow-changing facts once, through shell
 * commands, native sysctl calls and .NET APIs. ExecuteAsync then starts three background monitors
 * for CPU, memory and disk, which keep writing formatted strings into shared fields. A one-second
 * loop reads those fields through GetSystemMetrics, compares each value with _lastMetrics and
 * injects the changed ones into the broker. Network details are gathered at most every ten
 * seconds. A newly seen interface has its topics pushed at once, and an interface that disappears
 * has its retained topics cleared with empty payloads.
 */
using MQTTnet.Server;
using MQTTnet.Protocol;
using Shared.Database;
using System.Collections.Concurrent;
using Shared.Tools;
using System.Diagnostics;
using System.Reflection;
using System.Globalization;
using Microsoft.Win32;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Hosting;

namespace Backend.Engine.Sys;

public partial class SysStatusService : BackgroundService
{
    /// <summary>
    /// Injected dependencies. The constructor throws ArgumentNullException for any null, so every
    /// later method can use them without checks.
    /// </summary>
    private readonly AppDb _appDb;
    private readonly HistoryDb _historyDb;
    private readonly MqttServer _mqttServer;

    /// <summary>
    /// Constant text that is published unchanged on $SYS/SerialNumber in every cycle. Because it
    /// never changes, change detection sends it only once per run.
    /// </summary>
    private const string SerialNumber = "FUN1500-000001-2025-04-23";
    /// <summary>
    /// Set once in the constructor from the architecture of the running process and never
    /// refreshed.
    /// </summary>
    private readonly string _cpuArch;
    /// <summary>
    /// Filled by GetCpuInfo. If the query for the current platform fails, the string stays null and
    /// the counts stay 0, and those values are what get published.
    /// </summary>
    private string _cpuType;
    private int _cpuCores;
    private int _cpuThreads;
    private int _cpuMaxClock;

    // General System Info
    private readonly string _ramTotalFormatted;
    /// <summary>
    /// Total memory in bytes as reported by the GC. It is the divisor for the used-percentage
    /// figures on Windows and Linux, while macOS reads its own total through sysctl.
    /// </summary>
    private readonly long _ramTotal;
    /// <summary>
    /// Written by MonitorMemoryStatsAsync on each sample. It stays null until the first sample, and
    /// the main loop publishes a null as an empty payload.
    /// </summary>
    private string _ramUsed;
    private string _ramFree;
    /// <summary>
    /// First set by GetSystemInfo, then overwritten in every cycle by RefreshHostname.
    /// </summary>
    private string _hostname;
    private string _osName;
    private string _osVersion;
    /// <summary>
    /// Boot time formatted for display. The DateTime beside it stays at its default,
    /// DateTime.MinValue, until a boot time has been parsed, and GetUptime measures from that
    /// value.
    /// </summary>
    private string _osBootTime;
    private DateTime _osBootTimeLocal;

    // OS Uptime
    private string _osUptime = "Unknown";

    // CPU Usage
    private string _cpuLoad = "?%"; // Start with '?' to know when we are no longer in the first iteration

    // App Uptime
    private readonly DateTime _startTime = DateTime.Now;

    // Disk Usage
    private string _diskFreeSpace;
    /// <summary>
    /// Written by MonitorDiskUsageAsync. All three stay null if the drive lookup fails or the
    /// platform is not handled.
    /// </summary>
    private string _diskTotalSpace;
    private string _diskUsed;

    /// <summary>
    /// Cancelled at the start of StopAsync, before the base stop sequence runs.
    /// </summary>
    private readonly CancellationTokenSource _cancellationTokenSource = new();

    /// <summary>
    /// Holds the last payload sent for each topic, so that the main loop publishes only changes.
    /// Entries are never removed, so a topic whose value comes back unchanged later is not sent
    /// again by the main loop.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _lastMetrics = new();

    /// <summary>
    /// Interface names seen at the previous network poll. GetNetworkInfo compares the current names
    /// against this set to find interfaces that are new and ones that have vanished. Only
    /// GetNetworkInfo reads or writes it, from the main loop.
    /// </summary>
    private readonly HashSet<string> _knownInterfaces = [];

    // Total Memory
    [System.Runtime.InteropServices.DllImport("libSystem.dylib", EntryPoint = "sysctlbyname")]
    internal static extern int sysctlbyname_ulong(string name, ref ulong oldp, ref int oldlenp, nint newp, int newlen);

    // Page Size
    [System.Runtime.InteropServices.DllImport("libSystem.dylib", EntryPoint = "sysctlbyname")]
    internal static extern int sysctlbyname_ulong_PageSize(string name, ref ulong oldp, ref int oldlenp, nint newp, int newlen);

    // CPU Frequency
    [System.Runtime.InteropServices.DllImport("libSystem.B.dylib", EntryPoint = "sysctlbyname")]
    internal static extern int sysctlbyname_ulong_CPUFreq(string name, ref ulong oldp, ref int oldlenp, nint newp, int newlen);

    /// <summary>
    /// Stays "Unknown" when the executing assembly has no informational version attribute.
    /// </summary>
    private string _engineVersion = "Unknown";

    /// <summary>
    /// The network details are gathered at most once per this interval. The check uses UtcNow, so
    /// local clock changes such as daylight saving do not shift the schedule.
    /// </summary>
    private static readonly TimeSpan NetworkPollInterval = TimeSpan.FromSeconds(10);

    /// <summary>
    /// MinValue makes the first call to ShouldPollNetworkInfo return true, so network topics appear
    /// in the first publishing cycle.
    /// </summary>
    private DateTime _nextNetworkPollAt = DateTime.MinValue;

    /// <summary>
    /// GetSystemInfo is async void and returns at its first await. Hostname, OS name, version and
    /// boot time can therefore still be unset when the constructor finishes, and they fill in as
    /// its child processes complete. GetCpuInfo, by contrast, blocks until its commands exit.
    /// </summary>
    public SysStatusService(AppDb appDb, HistoryDb historyDb, MqttServer mqttServer)
    {
        _appDb = appDb ?? throw new ArgumentNullException(nameof(appDb));
        _historyDb = historyDb ?? throw new ArgumentNullException(nameof(historyDb));
        _mqttServer = mqttServer ?? throw new ArgumentNullException(nameof(mqttServer));

        // Get RAM Total
        _ramTotal = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        // Reads the GC memory info a second time instead of reusing _ramTotal. The result is the
        // same figure, turned into display text.
        _ramTotalFormatted = $"{Conversion.BytesToGb(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes)} GB";
    
        // Gives enum names such as X64 or Arm64, describing the process rather than the firmware.
        _cpuArch = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();

        // The order does not matter here: the three calls write separate fields and do not read
        // one another's results.
        GetSystemInfo();
        GetCpuInfo();
        GetEngineVersion();
    }
    
    /// <summary>
    /// Each monitor started below returns as soon as it has queued its Task.Run, so all three run
    /// alongside the publishing loop. The loop only reads the fields they write.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Printed once, when the host starts the service.
        Console.WriteLine("[SysStatusService] Started.");

        // Start background monitors
        MonitorCpuLoadAsync(stoppingToken);
        // Like the CPU monitor before it, this launches a task that is not awaited. A failure
        // inside it is logged there and does not end this loop.
        MonitorMemoryStatsAsync(stoppingToken);
        MonitorDiskUsageAsync(stoppingToken);
        
        // Runs until stoppingToken is cancelled. The Task.Delay calls then throw
        // OperationCanceledException, which ends ExecuteAsync.
        while (!stoppingToken.IsCancellationRequested)
        {
            // No metrics are collected while the broker is down. _lastMetrics therefore stays
            // empty, and the first cycle after start-up publishes every topic.
            if (!_mqttServer.IsStarted)
            {
                await Task.Delay(1000, stoppingToken); // Wait until MQTT server is up
                continue;
            }

            // Runs synchronously on this loop, including RefreshHostname and, on poll cycles, the
            // network commands. A slow child process therefore stretches the cycle beyond one
            // second.
            var metrics = GetSystemMetrics();

            foreach (var (topic, payload) in metrics)
            {
                // Publishes only when the topic is new or its text has changed. For example, CPU
                // load holding at "12%" sends nothing, and the first "13%" sends one message.
                // Retain keeps the latest value for subscribers that connect later.
                if (!_lastMetrics.TryGetValue(topic, out var lastPayload) || lastPayload != payload)
                {
                    // Updated before the inject, so if the inject throws, the value is already
                    // recorded as sent and the loop does not retry that same value.
                    _lastMetrics[topic] = payload;
                    // A null field value goes out as an empty retained payload, which clears the
                    // retained message on the broker. The null stored in _lastMetrics then matches
                    // in later cycles, so the clear is not repeated.
                    await _mqttServer.InjectApplicationMessage(topic, payload ?? string.Empty, MqttQualityOfServiceLevel.AtMostOnce, retain: true);
                }
            }

            // One-second cadence between cycles. Cancellation throws here, which is how the loop
            // exits during shutdown.
            await Task.Delay(1000, stoppingToken); // Update interval
        }
    }

    /// <summary>
    /// Clears every retained topic that begins with the vanished interface's prefix by publishing
    /// an empty retained payload to each. GetNetworkInfo calls it without awaiting, so it runs
    /// alongside the poll. The matching entries in _lastMetrics are left in place.
    /// </summary>
    private async void PublishMqttDeletion(string interfaceName)
    {
        // async void: an exception here would end the process, so it is caught and logged
        try
        {
            // Prefix shared by every per-interface topic that GetNetworkInfo creates for this
            // name.
            var baseTopic = "$SYS/Network/" + interfaceName;

            // A snapshot of all retained messages at this moment. Topics published after the
            // snapshot are not cleared.
            var retained = await _mqttServer.GetRetainedMessagesAsync();

            // Find retained messages for this interface
            var messagesToClear = retained
                .Where(m => m.Topic.StartsWith(baseTopic))
                .Select(m => m.Topic)
                .ToList();

            // Clear those retained messages
            foreach (string topic in messagesToClear)
            {
                // Empty payload = clears retained message
                await _mqttServer.InjectApplicationMessage(topic, string.Empty, MqttQualityOfServiceLevel.AtMostOnce, retain: true);
            }
        }
        catch (Exception ex)
        {
            // Only the message is logged. The retained topics that were not cleared stay on the
            // broker.
            Console.WriteLine($"[SysStatusService] PublishMqttDeletion failed: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Publishes at once the entries of the shared dictionary whose key starts with this
    /// interface's prefix. The dictionary is a ConcurrentDictionary because GetNetworkInfo keeps
    /// adding other interfaces while this method, resumed after its first await, is still
    /// enumerating it. The same values also reach the main loop later through GetSystemMetrics.
    /// </summary>
    private async void PublishMqttInterface(string interfaceName, ConcurrentDictionary<string, string> networkMetrics)
    {
        // async void: an exception here would end the process, so it is caught and logged
        try
        {
            // Publish new/updated data
            foreach (var (topic, value) in networkMetrics)
            {
                // Because the prefix is matched by StartsWith, the eth1 DHCPServer entry is also
                // published here when the interface named eth1 is new.
                if (topic.StartsWith("$SYS/Network/" + interfaceName))
                {
                    // Retained, so that a subscriber connecting later still sees the interface
                    // details.
                    await _mqttServer.InjectApplicationMessage(topic, value, MqttQualityOfServiceLevel.AtMostOnce, retain: true);
                }
            }
        }
        catch (Exception ex)
        {
            // A failure stops publishing for this interface. The main loop still sends any values
            // that differ from _lastMetrics.
            Console.WriteLine($"[SysStatusService] PublishMqttInterface failed: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Builds a fresh dictionary in each cycle. Network keys are present only on poll cycles, so in
    /// other cycles those topics are simply absent and their retained values stay on the broker.
    /// Database metrics are merged last, and a key that collides with an earlier one overwrites it.
    /// </summary>
    private Dictionary<string, string> GetSystemMetrics()
    {
        // Runs before the dictionary is built, so that _osUptime and _hostname are current in this
        // cycle's payloads.
        GetUptime();
        RefreshHostname();

        // The offset is formatted with "+#;-#;+0", which chooses a pattern by sign: 2 hours prints
        // "+2", -5 prints "-5", 0 prints "+0". The local time is therefore labelled like
        // "(UTC+2:00)".
        var now = DateTime.Now;
        var tzOffset = TimeZoneInfo.Local.GetUtcOffset(now);

        var systemMetrics = new Dictionary<string, string>
        {
            ["App/Uptime"] = GetAppUptime(),
            ["$SYS/CPU/Load"] = _cpuLoad,
            ["$SYS/CPU/Arch"] = _cpuArch,
            ["$SYS/CPU/Type"] = _cpuType,
            ["$SYS/CPU/Cores"] = _cpuCores.ToString(),
            ["$SYS/CPU/Threads"] = _cpuThreads.ToString(),
            ["$SYS/CPU/MaxClock"] = _cpuMaxClock.ToString(),
            ["$SYS/OS/Name"] = _osName,
            ["$SYS/OS/Version"] = _osVersion,
            ["$SYS/OS/BootTime"] = _osBootTime,
            ["$SYS/OS/Uptime"] = _osUptime,
            ["$SYS/Network/Hostname"] = _hostname,
            ["$SYS/RAM/Total"] = _ramTotalFormatted,
            ["$SYS/RAM/Free"] = _ramFree,
            ["$SYS/RAM/Used"] = _ramUsed,
            ["$SYS/Disk/Total"] = _diskTotalSpace,
            ["$SYS/Disk/Free"] = _diskFreeSpace,
            ["$SYS/Disk/Used"] = _diskUsed,
            ["$SYS/LocalTime"] = $"{now:dd.MM.yyyy HH:mm:ss} (UTC{tzOffset.Hours:+#;-#;+0}:{tzOffset.Minutes:D2})",
            ["$SYS/LocalTimeEpoch"] = $"{DateTimeOffset.Now.ToUnixTimeSeconds()}",
            ["$SYS/SerialNumber"] = SerialNumber,
            ["$SYS/SoftwareVersion"] = _engineVersion ?? string.Empty
        };

        // Get network, appDb & historyDb metrics
        if (ShouldPollNetworkInfo())
        {
            // Runs only when ShouldPollNetworkInfo allows it, which is at most once per
            // NetworkPollInterval and never while a network apply is busy.
            var networkMetrics = GetNetworkInfo();
            foreach (var m in networkMetrics)
                systemMetrics[m.Key] = m.Value;
        }

        // These keys overwrite any earlier key with the same name. The history metrics below are
        // merged after them and take precedence over both.
        var appDbMetrics = _appDb.GetDatabaseMetrics();
        foreach (var m in appDbMetrics)
            systemMetrics[m.Key] = m.Value;
    
        // Merged last, so it wins any key collision with the system or application metrics.
        var historyDbMetrics = _historyDb.GetDatabaseMetrics();
        foreach (var m in historyDbMetrics)
            systemMetrics[m.Key] = m.Value;

        // Returned as a plain dictionary. The caller owns it and compares each entry with
        // _lastMetrics.
        return systemMetrics;
    }

    /// <summary>
    /// Re-reads the hostname in every cycle, so a rename shows up without a restart. A blank result
    /// or an exception keeps the previous value.
    /// </summary>
    private void RefreshHostname()
    {
        try
        {
            // Stays null on platforms other than Linux, or when the file is missing, which sends
            // control to the MachineName fallback.
            string? hostname = null;

            // On Linux/Debian, /etc/hostname is the canonical source.
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
            {
                // The file contents are trimmed, so the trailing newline does not become part of
                // the published hostname.
                if (File.Exists("/etc/hostname"))
                    hostname = File.ReadAllText("/etc/hostname").Trim();
            }

            // Fallback (also useful on other platforms)
            if (string.IsNullOrWhiteSpace(hostname))
                hostname = Environment.MachineName.Trim();

            // Keeps the old value rather than publishing an empty hostname.
            if (!string.IsNullOrWhiteSpace(hostname))
                _hostname = hostname;
        }
        catch (Exception ex)
        {
            // The previous hostname stays in place after a failure.
            Console.WriteLine($"[SysStatusService] Failed to refresh hostname: {ex.Message}");
        }
    }

    /// <summary>
    /// Measures time since _startTime, which the field initializer set when this service instance
    /// was constructed. The formatting is done by TimeCalc.
    /// </summary>
    private string GetAppUptime()
    {
        var uptimeSpan = DateTime.Now - _startTime;
        // Recomputed in each cycle, so it changes every second and is sent on every cycle.
        return TimeCalc.GetPrettyTimespan(uptimeSpan);
    }

    /// <summary>
    /// Reads hostname, OS name, OS version and boot time once, at construction. On Windows it
    /// parses the systeminfo report. On Linux and macOS it runs small shell commands. Any exception
    /// is printed, and the fields that were not reached keep their earlier values.
    /// </summary>
    private async void GetSystemInfo()
    {
        try
        {
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                // systeminfo prints "Label: value" lines. ExtractValue pulls one value per label
                // regex and yields "Unknown" for any label it does not find.
                var process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "cmd.exe",
                        Arguments = "/c systeminfo",
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    }
                };

                // The whole report is read before waiting for exit, so the child cannot block on a
                // full output pipe.
                process.Start();
                var output = await process.StandardOutput.ReadToEndAsync();
                await process.WaitForExitAsync();

                // With Multiline, ^ and $ match at line breaks. On Windows line endings the
                // captured text still ends with \r, which the Trim in ExtractValue removes.
                _hostname = ExtractValue(output, @"^Host Name:\s+(.+)$");
                _osName = ExtractValue(output, @"^OS Name:\s+(.+)$");
                // Drops a literal " N/A" segment, so "X N/A Build Y" becomes "X Build Y".
                _osVersion = ExtractValue(output, @"^OS Version:\s+(.+)$").Replace(" N/A", "");
                // Commas are removed before parsing with the current culture, so "D/M/Y, H:M:S"
                // becomes "D/M/Y H:M:S". If parsing fails, the out value is DateTime.MinValue, and
                // that value is what gets formatted below.
                var bootTimeString = ExtractValue(output, @"^System Boot Time:\s+(.+)$").Replace(",", "");
                // The bool result is ignored. A failed parse is visible only as the MinValue boot
                // time.
                DateTime.TryParse(bootTimeString, out _osBootTimeLocal);
                // Takes the offset in force at boot time, not now. A daylight-saving change since
                // boot therefore keeps the boot-time offset in the label.
                var tzOffset = TimeZoneInfo.Local.GetUtcOffset(_osBootTimeLocal);
                // Uses the same dd.MM.yyyy HH:mm:ss and UTC-offset layout as $SYS/LocalTime, so
                // the two topics read alike.
                _osBootTime = $"{_osBootTimeLocal:dd.MM.yyyy HH:mm:ss} (UTC{tzOffset.Hours:+#;-#;+0}:{tzOffset.Minutes:D2})";
            }
            else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux) || System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
            {
                // Fetch hostname
                var hostnameProcess = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "hostname",
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    }
                };

                // On Linux, "uptime -s" prints the boot time in local time. On macOS,
                // kern.boottime is reduced by awk to its fourth whitespace field, the seconds
                // value, and sed strips its trailing comma, leaving epoch seconds.
                string bootTimeCommand = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux)
                    ? "uptime -s"
                    : "sysctl -n kern.boottime | awk '{print $4}' | sed 's/,//g'";

                // The outer double quotes keep the whole pipeline as the single argument that
                // follows -c. The single quotes inside keep $4 for awk rather than bash.
                var uptimeProcess = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "/bin/bash",
                        Arguments = $"-c \"{bootTimeCommand}\"",
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    }
                };

                // Both children are started before either is read, so they run at the same time.
                // Their outputs are small, so reading them one after the other does not stall.
                hostnameProcess.Start();
                uptimeProcess.Start();

                // Read to the end before waiting for exit, the same way for both children.
                var output = await hostnameProcess.StandardOutput.ReadToEndAsync();
                var bootTime = await uptimeProcess.StandardOutput.ReadToEndAsync();

                await hostnameProcess.WaitForExitAsync();
                await uptimeProcess.WaitForExitAsync();

                // Trimmed to remove the newline that hostname prints.
                _hostname = output.Trim();
                // Only the family name is stored here. The detailed version goes to _osVersion.
                _osName = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux) ? "Linux" : "macOS";

                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
                {
                    try
                    {
                        // sw_vers prints the product name, version and build on three lines,
                        // joined by &&, so a failing step stops the ones after it.
                        var macVersionProcess = new Process
                        {
                            StartInfo = new ProcessStartInfo
                            {
                                FileName = "/bin/bash",
                                Arguments = "-c \"sw_vers -productName && sw_vers -productVersion && sw_vers -buildVersion\"",
                                RedirectStandardOutput = true,
                                UseShellExecute = false,
                                CreateNoWindow = true
                            }
                        };
                        // Runs within its own try, so a failure leaves _osVersion unset but still
                        // lets the boot time be parsed below.
                        macVersionProcess.Start();
                        var versionOutput = await macVersionProcess.StandardOutput.ReadToEndAsync();
                        await macVersionProcess.WaitForExitAsync();
                        // Newlines become spaces and the product prefix is dropped. For example,
                        // "macOS\nV\nB\n" becomes "V B ", trailing space included.
                        _osVersion = versionOutput.Replace("\n", " ").Replace("macOS ", "");
                    }
                    catch (Exception ex)
                    {
                        // Only the message is printed, and _osVersion keeps its previous value.
                        Console.WriteLine($"Error fetching macOS version: {ex.Message}");
                    }
                }
                else
                {
                    // Uses the runtime's description of the OS as the Linux version text.
                    _osVersion = System.Runtime.InteropServices.RuntimeInformation.OSDescription;
                }

                // A failed parse lands in the catch below, and the earlier _osBootTimeLocal and
                // _osBootTime stay as they were.
                try
                {
                    if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
                    {
                        // Epoch seconds are converted to local time. If parsing fails, a message
                        // is printed but the formatting below still runs on the previous
                        // _osBootTimeLocal, which is MinValue on the first run.
                        if (long.TryParse(bootTime.Trim(), out long bootEpoch))
                        {
                            // ✅ Convert macOS epoch timestamp to local time
                            _osBootTimeLocal = DateTimeOffset.FromUnixTimeSeconds(bootEpoch).LocalDateTime;
                        }
                        else
                        {
                            // Only a message is printed. Control goes on to format whichever boot
                            // time is already stored.
                            Console.WriteLine("Failed to parse macOS boot time.");
                        }
                    }
                    else
                    {
                        // Needs exactly "yyyy-MM-dd HH:mm:ss", in local time as uptime -s prints
                        // it. Any other shape throws into the catch below, which keeps the earlier
                        // boot time.
                        _osBootTimeLocal = DateTime.ParseExact(bootTime.Trim(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
                    }

                    // Same offset labelling as on Windows, again using the offset in force at the
                    // boot instant.
                    var tzOffset = TimeZoneInfo.Local.GetUtcOffset(_osBootTimeLocal);
                    // The formatted string is what GetSystemMetrics publishes on $SYS/OS/BootTime.
                    _osBootTime = $"{_osBootTimeLocal:dd.MM.yyyy HH:mm:ss} (UTC{tzOffset.Hours:+#;-#;+0}:{tzOffset.Minutes:D2})";
                }
                catch (Exception ex)
                {
                    // On this path _osBootTime keeps its earlier value, or null if it was never
                    // set.
                    Console.WriteLine($"Error parsing boot time: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            // The whole exception is printed, stack included. Fields not yet assigned keep their
            // prior values.
            Console.WriteLine(ex);
        }
    }

    /// <summary>
    /// Reads the informational version of the assembly that contains this code, and falls back to
    /// "Unknown" when the attribute is missing.
    /// </summary>
    private void GetEngineVersion()
    {
        // The assembly that contains this code, whichever assembly started the process.
        var assembly = Assembly.GetExecutingAssembly();
        _engineVersion =
            assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion
            ?? "Unknown";
    }
    
    /// <summary>
    /// Returns capture group 1, trimmed, from the first line the pattern matches, or "Unknown" when
    /// nothing matches. Callers rely on each pattern having exactly one group.
    /// </summary>
    private static string ExtractValue(string input, string pattern)
    {
        // Multiline lets ^ and $ anchor on each line of the report instead of on the whole text.
        var match = System.Text.RegularExpressions.Regex.Match(input, pattern, System.Text.RegularExpressions.RegexOptions.Multiline);
        // Trim also strips the \r that Windows line endings leave inside the capture.
        return match.Success ? match.Groups[1].Value.Trim() : "Unknown";
    }

    /// <summary>
    /// Recomputes OS uptime from _osBootTimeLocal in each cycle. For example, 1 day, 2 h, 3 min and
    /// 4 s formats as "1 days, 02:03:04"; the word "days" is always plural.
    /// </summary>
    private void GetUptime()
    {
        // **🔹 Calculate uptime from the refreshed `_osBootTimeLocal`**
        var uptimeTicks = DateTime.Now.Ticks - _osBootTimeLocal.Ticks;
        // Built from the raw difference in ticks between now and the stored boot time.
        var uptimeSpan = TimeSpan.FromTicks(uptimeTicks);
        // The quoted parts of the format are literal text, and the colons are escaped because they
        // have no meaning in a TimeSpan custom format.
        _osUptime = uptimeSpan.ToString(@"d' days, 'hh\:mm\:ss");
    }

    /// <summary>
    /// Builds the path of a performance counter in the system's current language, from numeric ids.
    /// It looks the ids up in the Perflib Counter multi-string, where each id string is followed by
    /// its name. For a missing key, unknown ids or an exception it returns English paths. On
    /// platforms other than Windows it returns an explanatory message instead of a path.
    /// </summary>
    static string GetLocalizedPerformanceCounter(int categoryId, int counterId)
    {
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
        {
            try
            {
                // The using disposes the key, and a null key simply leaves counterList null.
                using var key = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Perflib\CurrentLanguage");
                // Null when the value is absent or is not a multi-string, which skips to the
                // English fallback.
                var counterList = key?.GetValue("Counter") as string[];

                if (counterList != null)
                {
                    string? categoryName = null;
                    string? counterName = null;

                    // Stops one entry short of the end, so counterList[i + 1] is always in range.
                    for (int i = 0; i < counterList.Length - 1; i++)
                    {
                        // Ids are compared as strings, because the registry stores them as text.
                        if (counterList[i] == categoryId.ToString())
                            categoryName = counterList[i + 1];

                        if (counterList[i] == counterId.ToString())
                            counterName = counterList[i + 1];

                        // Stops as soon as both names are found, since the list is long.
                        if (categoryName is not null && counterName is not null)
                            break;
                    }

                    // If either name is missing, the localized path is skipped and the English
                    // fallback below is used.
                    if (categoryName is not null && counterName is not null)
                    {
                        // The processor category takes the _Total instance for a machine-wide
                        // figure. Memory has no instances, so its path has none.
                        return categoryId switch
                        {
                            4 => $"\\{categoryName}\\{counterName}", // Memory
                            238 => $"\\{categoryName}(_Total)\\{counterName}", // Processor
                            _ => $"\\{categoryName}\\{counterName}"
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is printed. Execution then continues to the English fallback.
                Console.WriteLine("Error retrieving performance counter: " + ex.Message);
            }

            // Fallback to standard English counters
            return categoryId switch
            {
                238 => "\\Processor(_Total)\\% Processor Time",
                _ => "\\Memory\\Available Bytes"
            };
        }

        // Callers use this only on Windows, so this text is never passed to typeperf.
        return "This function is only supported on Windows platforms.";
    }

    /// <summary>
    /// Spawns a background task that monitors system CPU usage and updates the system CPU load values.
    /// The task executes platform-specific commands to retrieve CPU load details across Windows and POSIX OSs.
    /// </summary>
    private void MonitorCpuLoadAsync(CancellationToken stoppingToken)
    {
        // The task reads one sample per line from a single long-lived child process. It updates
        // _cpuLoad until cancellation or the end of the child's output, then returns; it does not
        // restart. _cpuLoad keeps its last value, or "?%" if no sample ever arrived.
        _ = Task.Run(async () =>
        {
            // If the token is already cancelled, no child process is started.
            if (stoppingToken.IsCancellationRequested)
                return;

            // Covers all three platform branches. Cancellation and other failures are handled by
            // the catches at the end.
            try
            {
                // ✅ Windows
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                {
                    // typeperf sample every 1 s:
                    //   "\Processor(_Total)\% Processor Time"
                    var cpuCounterName = GetLocalizedPerformanceCounter(238, 6114);
                    // typeperf with "-si 1" writes one CSV line per second in the form
                    // "timestamp","value", after a header line that holds the counter name.
                    var process = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = "typeperf",
                            RedirectStandardOutput = true,
                            RedirectStandardError = true,
                            UseShellExecute = false,
                            CreateNoWindow = true
                        }
                    };
                    // ArgumentList hands each item to typeperf as one argument. A counter path
                    // containing spaces and parentheses is therefore not split.
                    process.StartInfo.ArgumentList.Add(cpuCounterName);
                    process.StartInfo.ArgumentList.Add("-si");
                    process.StartInfo.ArgumentList.Add("1");

                    // Output is redirected, and the reader below consumes it as it arrives.
                    process.Start();
                    // The same reader serves every iteration, and the finally block below disposes
                    // it.
                    var reader = process.StandardOutput;
                    // The finally block below runs whether the loop ends normally, by cancellation
                    // or by an exception.
                    try
                    {
                        // Also checked between lines. The token passed to ReadLineAsync cancels a
                        // read that is still waiting.
                        while (!stoppingToken.IsCancellationRequested)
                        {
                            // Cancelling the token while waiting here throws
                            // OperationCanceledException, which the outer catch treats as a normal
                            // shutdown.
                            var line = await reader.ReadLineAsync(stoppingToken);
                            // Null means the child closed its output, so the loop ends with the
                            // last value in place.
                            if (line is null)
                                break;

                            // Blank lines are skipped without changing _cpuLoad.
                            if (string.IsNullOrWhiteSpace(line))
                                continue;

                            // take the value after the timestamp column
                            var commaIndex = line.IndexOf(',');
                            // The comma must exist and must not be the last character. For
                            // example, "\"t\",\"12.4\"" yields "12.4", shown as "12%". In the
                            // header line the text after the comma is not a number, so TryParse
                            // rejects it.
                            if (commaIndex > -1 && commaIndex < line.Length - 1)
                            {
                                // The surrounding quotes and spaces are removed before the number
                                // is parsed.
                                string cpuPart = line[(commaIndex + 1)..].Trim('"').Trim();
                                // The invariant culture expects a dot as the decimal separator. A
                                // sample that fails to parse leaves the previous _cpuLoad in
                                // place.
                                if (double.TryParse(cpuPart, NumberStyles.Any, CultureInfo.InvariantCulture, out var cpuValue))
                                    _cpuLoad = $"{cpuValue:F0}%";
                            }
                        }
                    }
                    finally
                    {
                        // Runs on every exit from the loop, including cancellation.
                        reader?.Dispose();
                    }
                    // Returning here keeps control out of the Linux, macOS and
                    // unsupported-platform steps below.
                    return;
                }

                // ✅ Linux
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
                {
                    // Each second, top runs once in batch mode and awk adds the user and system
                    // columns of its Cpu(s) line. For example, "%Cpu(s):  3.1 us,  1.2 sy" gives
                    // 4.3, shown as "4%". The single quotes keep $2 and $4 for awk rather than
                    // bash.
                    var process = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = "/bin/bash",
                            Arguments = "-c \"while true; do top -bn1 | grep 'Cpu(s)' | awk '{print $2 + $4}'; sleep 1; done\"",
                            RedirectStandardOutput = true,
                            RedirectStandardError = true,
                            UseShellExecute = false,
                            CreateNoWindow = true
                        }
                    };

                    // The shell loop runs until the child exits, and the reader below consumes one
                    // line per second.
                    process.Start();
                    // The same reader is used for the whole loop and is disposed in the finally
                    // block.
                    var reader = process.StandardOutput;
                    // As on Windows, the finally block below runs on any exit from the loop.
                    try
                    {
                        // The same loop shape as the Windows branch, with cancellation checked
                        // before each read.
                        while (!stoppingToken.IsCancellationRequested)
                        {
                            // Waits for the next line, and throws OperationCanceledException when
                            // the token is cancelled.
                            var line = await reader.ReadLineAsync(stoppingToken);
                            // The end of the child's output ends the loop, and the last value
                            // stays in place.
                            if (line is null)
                                break;

                            // awk prints a bare number, so no column splitting is needed. Lines
                            // that do not parse are ignored.
                            if (!string.IsNullOrWhiteSpace(line)
                                && double.TryParse(line.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var cpuUsage))
                            {
                                // F0 rounds to a whole percent.
                                _cpuLoad = $"{cpuUsage:F0}%";
                            }
                        }
                    }
                    finally
                    {
                        // Disposed on every exit path, including cancellation.
                        reader?.Dispose();
                    }
                    // Keeps control out of the macOS and unsupported-platform steps.
                    return;
                }

                // ✅ macOS
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
                {
                    // Note: Breaking lines using '\n', would break the type of this string/ interpreter!
                    var process = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = "/bin/bash",
                            Arguments = "-c \"while true; do top -l 1 | grep 'CPU usage'; sleep 1; done\"",
                            RedirectStandardOutput = true,
                            UseShellExecute = false,
                            CreateNoWindow = true
                        }
                    };
                    
                    // top -l 1 prints one sample, and grep keeps only its CPU usage line, once per
                    // second.
                    process.Start();
                    // Disposed in the finally block below.
                    var reader = process.StandardOutput;
                    // The finally block below disposes the reader on any exit from the loop.
                    try
                    {
                        // Cancellation is checked before each read.
                        while (!stoppingToken.IsCancellationRequested)
                        {
                            // The token cancels a pending read.
                            var line = await reader.ReadLineAsync(stoppingToken);
                            // The end of the output ends the loop.
                            if (line is null)
                                break;

                            // Blank lines are skipped without changing _cpuLoad.
                            if (string.IsNullOrWhiteSpace(line))
                                continue;

                            // CpuUsageRegex needs a decimal point in each percentage, so a line printed
                            // with whole numbers is skipped. Example: 5.12 user plus 3.40 sys
                            // gives 8.52, shown as "9%".
                            var match = CpuUsageRegex().Match(line);
                            // A line that does not match leaves the previous _cpuLoad in place.
                            if (match.Success)
                            {
                                // Parse cannot fail here, because the regex has already matched
                                // digits, a dot and digits. The invariant culture reads that dot
                                // as the decimal point.
                                double user = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                                // Idle, the third captured group, is not part of the sum.
                                double sys = double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                                // Formatted to a whole percent, like the other platforms.
                                _cpuLoad = $"{user + sys:F0}%";
                            }
                        }
                    }
                    finally
                    {
                        // Disposed on every exit, including cancellation.
                        reader?.Dispose();
                    }

                    // Ends the task and skips the unsupported-platform assignment.
                    return;
                }

                // ❌ Unsupported platform
                _cpuLoad = "Unsupported platform";
            }
            catch (OperationCanceledException)
            {
                // Expected during an application shutdown.
            }
            catch (Exception ex)
            {
                // The monitor ends after logging, and _cpuLoad keeps whatever it last held.
                Console.WriteLine($"[SysStatusService] MonitorCpuLoadAsync failed: {ex.Message}");
            }
        }, stoppingToken);
    }

    /// <summary>
    /// Spawns a background task that monitors system's memory usage. Supports Windows, Linux and macOS.
    /// </summary>
    private void MonitorMemoryStatsAsync(CancellationToken stoppingToken)
    {
        // Runs one branch that matches the current OS. Each branch starts a child that prints a
        // figure every second and turns each sample into the _ramFree text and the _ramUsed
        // percentage. A branch ends on cancellation, at the end of its output, or after logging an
        // exception, and it is not restarted.
        _ = Task.Run(async () =>
        {
            // One variable shared by the branches. Each branch disposes it in its own finally
            // block.
            StreamReader reader = null;
            // This branch reads the localized available-bytes counter through typeperf.
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                // ✅ On Windows
                try
                {
                    // \Memory\Available Bytes
                    var memoryCounter = GetLocalizedPerformanceCounter(4, 24);
                    // The Process is built in two steps, so ArgumentList can be filled after
                    // StartInfo is assigned.
                    var process = new Process();
                    process.StartInfo = new ProcessStartInfo
                    {
                        FileName = "typeperf",
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    // Passed as a single argument, so the localized path with its spaces arrives
                    // intact.
                    process.StartInfo.ArgumentList.Add(memoryCounter);
                    process.StartInfo.ArgumentList.Add("-si");
                    process.StartInfo.ArgumentList.Add("1");

                    // Starts typeperf, which samples every second until it exits.
                    process.Start();
                    // Assigned to the shared variable so the finally block can dispose it.
                    reader = process.StandardOutput;
                    // The same sampling loop as the CPU monitor.
                    while (!stoppingToken.IsCancellationRequested)
                    {
                        // Cancellation while waiting throws OperationCanceledException, which is
                        // caught below.
                        var line = await reader.ReadLineAsync(stoppingToken);
                        // The end of the output ends the loop.
                        if (line is null)
                            break;

                        // Blank lines are skipped.
                        if (string.IsNullOrWhiteSpace(line))
                            continue;

                        // take the value after the timestamp column
                        var commaIndex = line.IndexOf(',');
                        // The value sits after the first comma of the CSV line, and the header
                        // line fails the number parse.
                        if (commaIndex > -1 && commaIndex < line.Length - 1)
                        {
                            // The surrounding quotes are removed before parsing.
                            string memoryPart = line[(commaIndex + 1)..].Trim('"').Trim();
                            // Samples that are not numbers, such as the header, are ignored.
                            if (double.TryParse(memoryPart, NumberStyles.Any, CultureInfo.InvariantCulture, out var memoryValue))
                            {
                                // The free amount comes from the counter. The used share compares
                                // it with the GC-reported total, not with a total read from the
                                // OS.
                                _ramFree = $"{Conversion.BytesToGb(memoryValue):F1} GB";
                                // For example, a total of 17179869184 bytes and 4294967296
                                // available gives 100 - 25, shown as "75%".
                                _ramUsed =  $"{(100d - memoryValue / _ramTotal * 100d):F0}%";
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Shutdown ends the monitor quietly.
                    return;
                }
                catch (Exception ex)
                {
                    // After logging, the monitor stops, and the RAM fields keep their last values.
                    Console.WriteLine($"[SysStatusService] MonitorMemoryStatsAsync failed: {ex.Message}");
                    return;
                }
                finally
                {
                    // Disposed on every exit path of this branch.
                    reader?.Dispose();
                }
            }
            
            // On Windows this check is false, so control passes it by once the Windows branch
            // ends.
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
            { 
                // Any exception is logged by the catches below.
                try
                {
                    // free -b reports bytes, and awk prints the seventh field of the Mem: line,
                    // the "available" column.
                    Process memoryStats = new Process();
                    // The arguments are built in an interpolated string, which is why the awk
                    // braces are doubled.
                    memoryStats.StartInfo = new ProcessStartInfo
                    {
                        FileName = "/bin/bash",
                        Arguments = $"-c \"while true; do free -b | awk '/Mem:/ {{print $7}}'; sleep 1; done\"",
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };

                    // The shell loop prints one figure per second until the child exits.
                    memoryStats.Start();
                    // Assigned to the shared variable for the finally block.
                    reader = memoryStats.StandardOutput;
                    // Loops until cancellation or the end of the output.
                    while (!stoppingToken.IsCancellationRequested)
                    {
                        // The token cancels a pending read.
                        var line = await reader.ReadLineAsync(stoppingToken);
                        // The end of the output ends the loop.
                        if (line is null)
                            break;

                        // Blank lines are skipped.
                        if (string.IsNullOrWhiteSpace(line))
                            continue;

                        // ✅ Parse memory directly (already in bytes)
                        if (long.TryParse(line.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out long freeBytes))
                        {
                            // The free bytes are turned into display text.
                            _ramFree = $"{Conversion.BytesToGb(freeBytes):F1} GB";
                            // For example, a total of 8589934592 bytes and 2147483648 available
                            // gives "75%".
                            _ramUsed =  $"{(100d - (double)freeBytes / (double)_ramTotal * 100d):F0}%";
                        }
                    }

                    // Reached when the child's output ends. Returning keeps control out of the
                    // macOS check.
                    return;
                }
                catch (OperationCanceledException)
                {
                    // Shutdown ends the monitor quietly.
                    return;
                }
                catch (Exception ex)
                {
                    // The monitor stops after logging.
                    Console.WriteLine($"[SysStatusService] MonitorMemoryStatsAsync failed: {ex.Message}");
                    return;
                }
                finally
                {
                    // Disposed on every exit path of this branch.
                    reader?.Dispose();
                }
            }

            // vm_stat prints one block of "Name: value." lines each second. Values are stored by
            // name, and when a block has supplied all five required names, free and used memory
            // are computed and the store is cleared for the next block.
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
            {
                // ✅ On macOS
                try
                {
                    // The shell loop repeats vm_stat every second.
                    Process memoryStats = new Process();
                    memoryStats.StartInfo = new ProcessStartInfo
                    {
                        FileName = "/bin/bash",
                        Arguments = "-c \"while true; do vm_stat; sleep 1; done\"",
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };

                    // The child is started before the total is read, so an exception on the sysctl
                    // call below still leaves it running.
                    memoryStats.Start();

                    // ✅ Get total physical memory
                    ulong totalMemory = 0;
                    // Tells sysctlbyname the buffer is 8 bytes; the call writes back the length it
                    // used.
                    int totalMemoryLength = System.Runtime.InteropServices.Marshal.SizeOf<ulong>();
                    // A nonzero result throws, which the general catch logs, and the monitor ends.
                    if (sysctlbyname_ulong("hw.memsize", ref totalMemory, ref totalMemoryLength, IntPtr.Zero, 0) != 0)
                        throw new Exception("Failed to retrieve total memory.");
                    
                    // Assigned to the shared variable for the finally block.
                    reader = memoryStats.StandardOutput;
                    // Page counts for the current block, keyed by their vm_stat names.
                    Dictionary<string, ulong> pages = new();
                    // Loops until cancellation or the end of the output.
                    while (!stoppingToken.IsCancellationRequested)
                    {
                        // The token cancels a pending read.
                        var line = await reader.ReadLineAsync(stoppingToken);
                        // The end of the output ends the loop.
                        if (line is null)
                            break;

                        // Blank lines are skipped.
                        if (string.IsNullOrWhiteSpace(line))
                            continue;

                        // ✅ Sample Output
                        /*
                            Pages free:                                2556.
                            Pages active:                            924761.
                            Pages inactive:                          807305.
                            Pages speculative:                          903.
                            Pages throttled:                              0.
                            Pages wired down:                        267878.
                            Pages purgeable:                           17197.
                            */
                        var parts = line.Split(':');
                        // The trailing dot is removed, so "2556." parses as 2556. A header such as
                        // "...: (page size of N bytes)" fails to parse and is skipped.
                        if (parts.Length == 2 && 
                            ulong.TryParse(parts[1].Trim().Replace(".", ""), out var pageValue))
                        {
                            // A later line with the same name replaces the earlier count.
                            pages[parts[0].Trim()] = pageValue;
                        }

                        // ✅ Calculate Free Memory & Memory Usage
                        if (pages.ContainsKey("Pages free") &&
                            pages.ContainsKey("Pages inactive") &&
                            pages.ContainsKey("Pages speculative") &&
                            pages.ContainsKey("Pages wired down") &&
                            pages.ContainsKey("Pages purgeable"))
                        {
                            // **🔹 Get the correct page size**
                            ulong pageSize = GetMacOsPageSize();

                            // Compute values
                            ulong freeMemory = (pages["Pages free"] + pages["Pages inactive"] + pages["Pages speculative"] + pages["Pages purgeable"]) * pageSize;
                            // For example, 1000 free, 2000 inactive, 100 speculative and 50
                            // purgeable pages at 4096 bytes give 12902400 free bytes. Used is the
                            // sysctl total minus that amount.
                            ulong usedMemory = totalMemory - freeMemory;

                            // ✅ Convert to formatted values
                            _ramFree = $"{Conversion.BytesToGb(freeMemory):F1} GB";
                            // The used share of the sysctl total, rounded to a whole percent.
                            _ramUsed = $"{(double)usedMemory / totalMemory * 100:F0}%"; // **Clean format "54%"**

                            // In vm_stat's order the set completes at the purgeable line. Clearing
                            // here means the rest of the block cannot trigger a second
                            // calculation.
                            pages.Clear(); // Reset for the next output cycle
                        }
                    }

                    // Reached when the child's output ends.
                    return;
                }
                catch (OperationCanceledException)
                {
                    // Expected during an application shutdown.
                }
                catch (Exception ex)
                {
                    // The monitor stops after logging.
                    Console.WriteLine($"[SysStatusService] MonitorMemoryStatsAsync failed: {ex.Message}");
                }
                finally
                {
                    // Disposed on every exit path of this branch.
                    reader?.Dispose();
                }
            }
        }, stoppingToken);
    }

    /// <summary>
    /// Reads vm.pagesize through sysctl into an 8-byte buffer. If the call returns nonzero, it
    /// prints a message and returns 4096. It is called again for every vm_stat block.
    /// </summary>
    private static ulong GetMacOsPageSize()
    {
        ulong pageSize = 0;
        // The in/out length tells sysctlbyname the size of the buffer it may fill.
        int pageSizeLength = System.Runtime.InteropServices.Marshal.SizeOf<ulong>();

        // A zero result means success, and pageSize then holds the value.
        if (sysctlbyname_ulong_PageSize("vm.pagesize", ref pageSize, ref pageSizeLength, IntPtr.Zero, 0) == 0)
            return pageSize;

        // This message prints on every block in which the call fails.
        Console.WriteLine("Failed to retrieve page size, defaulting to 4096.");
        // The value used whenever the sysctl call fails.
        return 4096; // **Default for most macOS systems**
    }
    
    /// <summary>
    /// Runs synchronously from the constructor and blocks it until the commands exit. Each platform
    /// branch has its own try, and a failed branch leaves the CPU fields at whatever they held,
    /// null or 0 unless an earlier step had set them. Other platforms only print a message.
    /// </summary>
    private void GetCpuInfo()
    {
        try
        {
            // Windows asks PowerShell for the processor's name, cores, logical processors and
            // maximum clock.
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                try
                {
                    // PowerShell prints a table: a header line, a dashed line, then one row per
                    // processor.
                    var process = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = "powershell",
                            Arguments = "-Command \"Get-CimInstance -ClassName Win32_Processor | Select-Object Name,NumberOfCores,NumberOfLogicalProcessors,MaxClockSpeed\"",
                            RedirectStandardOutput = true,
                            UseShellExecute = false,
                            CreateNoWindow = true
                        }
                    };

                    // Output is read to the end before waiting, so the pipe cannot fill and block
                    // the child.
                    process.Start();
                    var output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();

                    // Splitting on NewLine with empty entries removed leaves [header, dashes,
                    // first row, ...]. Only that first row is read.
                    var lines = output.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

                    if (lines.Length >= 3)
                    {
                        // Rows after the third line, such as those of a second processor, are not
                        // read.
                        var dataLine = lines[2]; // Data is on the third line after headers

                        // Split by spaces and filter out empty parts
                        var parts = dataLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);

                        // The last three values **always** correspond to the numeric values
                        _cpuType = string.Join(" ", parts[..^3]); // The rest is the CPU name

                        // For example, the row "Vendor Model X 8 16 3200" gives type "Vendor Model
                        // X", 8 cores, 16 threads and 3200 MHz. A row with fewer than three parts
                        // throws, which the catch below logs.
                        _cpuCores = int.TryParse(parts[^3], NumberStyles.Any, CultureInfo.InvariantCulture, out int cpuCores) ? cpuCores : 0;
                        // Logical processors are stored as the thread count.
                        _cpuThreads = int.TryParse(parts[^2], NumberStyles.Any, CultureInfo.InvariantCulture, out int cpuThreads) ? cpuThreads : 0;
                        // The value is stored unchanged, in the unit PowerShell reports.
                        _cpuMaxClock = int.TryParse(parts[^1], NumberStyles.Any, CultureInfo.InvariantCulture, out int cpuMaxClock) ? cpuMaxClock : 0;
                    }
                    else
                    {
                        // Caught by the catch just below, which logs it.
                        throw new Exception("Unexpected output format");
                    }
                }
                catch (Exception ex)
                {
                    // After logging, the CPU fields keep whatever was set before the failure.
                    Console.WriteLine($"Error fetching CPU details (Windows): {ex.Message}");
                }
            }
            else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
            {
                // Linux uses lscpu --json, then fills in a zero core count from sysfs files and
                // finally from /proc/cpuinfo.
                try
                {
                    // lscpu prints {"lscpu":[{"field":...,"data":...}, ...]}.
                    var process = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = "/bin/bash",
                            Arguments = "-c \"lscpu --json\"",
                            RedirectStandardOutput = true,
                            UseShellExecute = false,
                            CreateNoWindow = true
                        }
                    };

                    // Read to the end before waiting.
                    process.Start();
                    var output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();

                    // ✅ Parse Brand, Cores & Threads from `lscpu`
                    string cpuBrand = null;
                    // Combined with the vendor after the loop. If either is missing, the CPU type
                    // becomes "Unknown".
                    string modelName = null;

                    // Empty output skips parsing, leaving the counts at 0 and the type at
                    // "Unknown".
                    if (!string.IsNullOrWhiteSpace(output))
                    {
                        // Disposed at the end of this block. Malformed JSON throws into the catch
                        // below.
                        using var jsonDoc = JsonDocument.Parse(output);
                        // Throws if the root has no "lscpu" property.
                        var lscpuArray = jsonDoc.RootElement.GetProperty("lscpu");

                        foreach (var element in lscpuArray.EnumerateArray())
                        {
                            // Field names are compared with their trailing colon, exactly as lscpu
                            // prints them.
                            var field = element.GetProperty("field").GetString()?.Trim();
                            // Trimmed for the same reason; a null data value falls through to the
                            // parse fallbacks.
                            var data = element.GetProperty("data").GetString()?.Trim();

                            // Fields that are not listed in the cases are ignored.
                            switch (field)
                            {
                                // The vendor string becomes the first part of the CPU type.
                                case "Vendor ID:":
                                    cpuBrand = data;
                                    break;
                                // The model name becomes the second part of the CPU type.
                                case "Model name:":
                                    modelName = data;
                                    break;
                                // The count of logical CPUs, stored as threads.
                                case "CPU(s):":
                                    // A value that does not parse stores 0.
                                    _cpuThreads = int.TryParse(data, out var threads) ? threads : 0;
                                    break;
                                // A per-socket figure, not multiplied by the number of sockets.
                                case "Core(s) per socket:":
                                    // A value that does not parse stores 0, which turns on the
                                    // fallbacks below.
                                    _cpuCores = int.TryParse(data, out var cores) ? cores : 0;
                                    break;
                                case "CPU max MHz:":
                                    // The MHz value is truncated to an int, so "3600.0000" becomes
                                    // 3600. lscpu writes a dot, whatever the culture.
                                    _cpuMaxClock = double.TryParse(data, NumberStyles.Float, CultureInfo.InvariantCulture, out var maxClk) ? (int)maxClk : 0;
                                    break;
                            }
                        }
                    }
                    
                    // ✅ Format CPU Type
                    _cpuType = string.IsNullOrEmpty(cpuBrand) || string.IsNullOrEmpty(modelName) 
                        ? "Unknown" 
                        : cpuBrand + " " + modelName;

                    // ✅ Fallback: If `Core(s) per socket:` isn't available, check `/sys/devices/system/cpu/present`
                    if (_cpuCores == 0 && File.Exists("/sys/devices/system/cpu/present"))
                    {
                        // For example, "0-7" splits into ["0","7"], and 7 + 1 gives 8. A single
                        // "0" gives 1.
                        var presentCores = File.ReadAllText("/sys/devices/system/cpu/present").Trim();
                        if (presentCores.Contains('-'))
                        {
                            // Takes the last number of the range as the highest index.
                            var coreRange = presentCores.Split('-');
                            // The highest index plus one is the count.
                            if (int.TryParse(coreRange[^1], out var maxCore)) 
                                _cpuCores = maxCore + 1; // Ranges are 0-indexed
                        }
                        else
                        {
                            // A single entry is an index, so one is added to get a count.
                            if (int.TryParse(presentCores, out var singleCore)) 
                                _cpuCores = singleCore + 1;
                        }
                    }

                    // ✅ Fallback: If still `0`, check `/sys/devices/system/cpu/possible`
                    if (_cpuCores == 0 && File.Exists("/sys/devices/system/cpu/possible"))
                    {
                        // Checked only while the count is still 0, and read the same way as the
                        // present file, for ranges only.
                        var possibleCores = File.ReadAllText("/sys/devices/system/cpu/possible").Trim();
                        if (possibleCores.Contains("-"))
                        {
                            // The last number of the range is the highest index.
                            var coreRange = possibleCores.Split('-');
                            // The highest index plus one is the count.
                            if (int.TryParse(coreRange[^1], out var maxCore)) 
                                _cpuCores = maxCore + 1;
                        }
                    }

                    // ✅ Fallback Method: Count processors in `/proc/cpuinfo`
                    if (_cpuCores != 0) 
                        return;
                    // Reached only when every earlier source left _cpuCores at 0. It counts the
                    // "processor" lines in /proc/cpuinfo.
                    var lscpuProcess = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = "/bin/bash",
                            Arguments = "-c \"grep -c '^processor' /proc/cpuinfo\"",
                            RedirectStandardOutput = true,
                            UseShellExecute = false,
                            CreateNoWindow = true
                        }
                    };
                    
                    // grep -c prints a single number.
                    lscpuProcess.Start();
                    // Read fully and trimmed before the parse.
                    var lscpuOutput = lscpuProcess.StandardOutput.ReadToEnd().Trim();
                    // Waits for grep to exit.
                    lscpuProcess.WaitForExit();

                    // Override the core count if we managed to parse a valid value
                    if (int.TryParse(lscpuOutput, out var lsCpuCores))
                        _cpuCores = lsCpuCores;
                }
                catch (Exception ex)
                {
                    // After logging, the fields keep whatever was set before the failure.
                    Console.WriteLine($"Error fetching CPU details (Linux): {ex.Message}");
                }
            }
            else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
            {
                // macOS reads name, physical and logical CPU counts with sysctl -n, then the
                // maximum frequency through native sysctl.
                try
                {
                    // ✅ Fetch CPU name
                    ulong cpuFrequency = 0;
                    // The 8-byte in/out length for the frequency call. If that call returns
                    // nonzero, _cpuMaxClock stays 0.
                    int cpuFrequencyLength = System.Runtime.InteropServices.Marshal.SizeOf<ulong>();
                    // sysctl -n prints each requested value on its own line, in the order
                    // requested.
                    var process = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = "/bin/bash",
                            Arguments = "-c \"sysctl -n machdep.cpu.brand_string hw.physicalcpu hw.logicalcpu\"",
                            RedirectStandardOutput = true,
                            UseShellExecute = false,
                            CreateNoWindow = true
                        }
                    };

                    // Read to the end before waiting.
                    process.Start();
                    var output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();

                    // With three lines, index 0 is the brand string, 1 the physical count and 2
                    // the logical count.
                    var lines = output.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
                    if (lines.Length >= 3)
                    {
                        // The brand string becomes the CPU type.
                        _cpuType = lines[0].Trim();
                        // Physical CPUs are stored as cores, and a value that does not parse
                        // stores 0.
                        _cpuCores = int.TryParse(lines[1].Trim(), out var cpuCores) ? cpuCores : 0;
                        // Logical CPUs are stored as threads.
                        _cpuThreads = int.TryParse(lines[2].Trim(), out var cpuThreads) ? cpuThreads : 0;
                    }

                    // ✅ Get Max CPU Frequency using sysctl (Returns raw Hz value)
                    if (sysctlbyname_ulong_CPUFreq("hw.cpufrequency_max", ref cpuFrequency, ref cpuFrequencyLength, IntPtr.Zero, 0) == 0)
                    {
                        // ✅ Convert from Hz to MHz
                        _cpuMaxClock = (int)(cpuFrequency / 1000000);
                    }
                }
                catch (Exception ex)
                {
                    // After logging, the fields keep whatever was set before the failure.
                    Console.WriteLine($"Error fetching CPU details (macOS): {ex.Message}");
                }
            }
            else
            {
                // The CPU fields stay null or 0 on this platform.
                Console.WriteLine("Unsupported platform");
            }
        }
        catch (Exception ex)
        {
            // Catches anything the inner platform catches let through.
            Console.WriteLine($"General error fetching CPU info: {ex.Message}");
        }
    }

    /// <summary>
    /// Every second, this measures the filesystem that holds the application directory and writes
    /// free, total and used text. Windows uses DriveInfo, and Linux and macOS parse one line of df.
    /// A missing drive, an unsupported platform or an exception ends the loop for good.
    /// </summary>
    private void MonitorDiskUsageAsync(CancellationToken stoppingToken)
    {
        // The token is passed both to Task.Run and to the waits inside the loop.
        _ = Task.Run(async () =>
        {
            // The catches at the end of the task handle cancellation and any other failure.
            try
            {
                // Checked before each measurement.
                while (!stoppingToken.IsCancellationRequested)
                {
                    // **Retrieve the App drive name**
                    var appDrivePath = Path.GetPathRoot(AppContext.BaseDirectory);
                    // Returning here ends the monitor, and the disk fields stay null.
                    if (string.IsNullOrEmpty(appDrivePath))
                    {
                        // Printed once, after which the monitor has ended.
                        Console.WriteLine("[SysStatusService] Could not determine App drive.");
                        return;
                    }

                    // Windows uses DriveInfo. The other platforms run df through bash.
                    if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                    {
                        // **Efficient .NET API for Windows**
                        var appDrive = DriveInfo.GetDrives().FirstOrDefault(d => d.IsReady && d.RootDirectory.FullName == appDrivePath);
                        // No ready drive whose root matches ends the monitor, not just this one
                        // sample.
                        if (appDrive == null)
                        {
                            // Returning here ends the monitor for good, not just this sample.
                            return;
                        }

                        // Both sizes are converted with the same helper.
                        var freeSpaceGb = Conversion.BytesToGb(appDrive.AvailableFreeSpace);
                        // Total size of the drive.
                        var totalSpaceGb = Conversion.BytesToGb(appDrive.TotalSize);
                        // Free, total and used are all derived from this one reading.
                        _diskFreeSpace = $"{freeSpaceGb} GB";
                        _diskTotalSpace = $"{totalSpaceGb} GB";
                        // The percentage is computed from the converted GB values, not from the
                        // raw byte counts.
                        _diskUsed = $"{(totalSpaceGb - freeSpaceGb) / totalSpaceGb * 100:F0}%";
                    }
                    else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
                    {
                        // ✅ Linux: Use `df -B1` (Returns raw bytes, no conversion needed)
                        using var process = new Process();
                        // After -c come the script, then "bash", which becomes $0, then the path,
                        // which becomes $1. The path reaches df as the quoted $1, not as text
                        // pasted into the script.
                        process.StartInfo = new ProcessStartInfo
                        {
                            FileName = "/bin/bash",
                            RedirectStandardOutput = true,
                            RedirectStandardError = true,
                            UseShellExecute = false,
                            CreateNoWindow = true
                        };
                        // The next item is the script that bash runs.
                        process.StartInfo.ArgumentList.Add("-c");
                        // awk skips the header line and prints the fourth column (available) and
                        // the second column (size) of df's data row, in bytes.
                        process.StartInfo.ArgumentList.Add("df -B1 \"$1\" | awk 'NR==2 {print $4, $2}'");
                        // Fills $0, so the path below lands in $1.
                        process.StartInfo.ArgumentList.Add("bash");
                        // On Linux GetPathRoot returns "/", so the root filesystem is measured.
                        process.StartInfo.ArgumentList.Add(appDrivePath);

                        // The child prints one line and exits.
                        process.Start();
                        // The using disposes the reader when this branch of the iteration ends.
                        using var reader = process.StandardOutput;
                        // Only the first line is read, because awk prints a single line.
                        var output = await reader.ReadLineAsync(stoppingToken);
                        // Cancellation here throws and ends the monitor quietly.
                        await process.WaitForExitAsync(stoppingToken);
                        
                        // An empty line leaves the previous disk values in place.
                        if (!string.IsNullOrEmpty(output))
                        {
                            // The line is expected to be exactly "free total".
                            var parts = output.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                            // Two values that both parse are required; otherwise the previous
                            // values stay.
                            if (parts.Length == 2 && 
                                long.TryParse(parts[0], out var freeSpaceBytes) && 
                                long.TryParse(parts[1], out var totalSpaceBytes))
                            {
                                // ✅ Convert bytes to GB
                                var freeSpaceGb = Conversion.BytesToGb(freeSpaceBytes);
                                // Total size converted the same way as the free space.
                                var totalSpaceGb = Conversion.BytesToGb(totalSpaceBytes);
                                // Free, total and used come from this one df line.
                                _diskFreeSpace = $"{freeSpaceGb} GB";
                                // Displayed in GB.
                                _diskTotalSpace = $"{totalSpaceGb} GB";
                                // The percentage is computed from the converted GB values.
                                _diskUsed = $"{(totalSpaceGb - freeSpaceGb) / totalSpaceGb * 100:F0}%";
                            }
                        }
                    }
                    else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
                    {
                        // ✅ macOS: Use `df -k` (Outputs in **KB**, needs conversion)
                        using var process = new Process();
                        // Built the same way as the Linux call: $0 is "bash" and the path is $1.
                        process.StartInfo = new ProcessStartInfo
                        {
                            FileName = "/bin/bash",
                            RedirectStandardOutput = true,
                            RedirectStandardError = true,
                            UseShellExecute = false,
                            CreateNoWindow = true
                        };
                        // The next item is the script that bash runs.
                        process.StartInfo.ArgumentList.Add("-c");
                        // df -k reports kilobytes. awk multiplies by 1024 so the C# side parses
                        // bytes, just as on Linux.
                        process.StartInfo.ArgumentList.Add("df -k \"$1\" | awk 'NR==2 {print $4*1024, $2*1024}'"); // **Convert KB → Bytes**
                        // Fills $0, so the path below lands in $1.
                        process.StartInfo.ArgumentList.Add("bash");
                        // The mount point root of the application directory.
                        process.StartInfo.ArgumentList.Add(appDrivePath);

                        // The child prints one line and exits.
                        process.Start();
                        // The using disposes the reader when this iteration's branch ends.
                        using var reader = process.StandardOutput;
                        // Only the single awk line is read.
                        var output = await reader.ReadLineAsync(stoppingToken);
                        // Cancellation here throws and ends the monitor quietly.
                        await process.WaitForExitAsync(stoppingToken);
                        
                        // An empty line leaves the previous values.
                        if (!string.IsNullOrEmpty(output))
                        {
                            // The line is expected to be "free total".
                            var parts = output.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                            // awk prints whole numbers for these products, which long.TryParse
                            // accepts. Anything else leaves the previous values.
                            if (parts.Length == 2 && long.TryParse(parts[0], out var freeSpaceBytes) && long.TryParse(parts[1], out var totalSpaceBytes))
                            {
                                // ✅ Convert bytes to GB
                                var freeSpaceGb = Conversion.BytesToGb(freeSpaceBytes);
                                // Total size converted the same way as the free space.
                                var totalSpaceGb = Conversion.BytesToGb(totalSpaceBytes);
                                // Free, total and used come from this one df line.
                                _diskFreeSpace = $"{freeSpaceGb} GB";
                                // Displayed in GB.
                                _diskTotalSpace = $"{totalSpaceGb} GB";
                                // The percentage is computed from the converted GB values.
                                _diskUsed = $"{(totalSpaceGb - freeSpaceGb) / totalSpaceGb * 100:F0}%";
                            }
                        }
                    }
                    else
                    {
                        // Printed once, and the monitor then ends.
                        Console.WriteLine("[SysStatusService] Unsupported platform for disk monitoring.");
                        // Other platforms end the monitor immediately.
                        return;
                    }
            
                    // One-second gap between measurements. Cancellation throws here and ends the
                    // monitor.
                    await Task.Delay(1000, stoppingToken);
                }
            }
            catch (OperationCanceledException)
            {
                // Expected during an application shutdown.
            }
            catch (Exception ex)
            {
                // After logging, the monitor ends and the disk fields keep their last values.
                Console.WriteLine($"[SysStatusService] MonitorDiskUsageAsync failed: {ex.Message}");
            }
        }, stoppingToken);
    }
    
    /// <summary>
    /// Called only on poll cycles, from the main loop. It builds every network topic for this poll,
    /// pushes the topics of newly seen interfaces at once, clears the retained topics of vanished
    /// ones, and then resets _knownInterfaces to the names found now. On the first poll the set is
    /// empty, so every interface counts as new.
    /// </summary>
    private ConcurrentDictionary<string, string> GetNetworkInfo()
    {
        // A ConcurrentDictionary because PublishMqttInterface may still be enumerating it while
        // later interfaces are added.
        var data = new ConcurrentDictionary<string, string>();
        // Names found in this poll. They replace _knownInterfaces at the end.
        var currentNames = new HashSet<string>();

        // The DHCP-server state goes under the fixed name eth1, whatever interfaces exist.
        data["$SYS/Network/eth1/DHCPServer"] = IsDhcpServerActive() ? "true" : "false";

        // Collect interface status
        foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            // ❌ Exclude Loopback interfaces (`lo`, `lo0`)
            if (nic.Description.Contains("loopback", StringComparison.CurrentCultureIgnoreCase) 
                || nic.Description.Equals("lo", StringComparison.CurrentCultureIgnoreCase) 
                || nic.Description.Equals("lo0", StringComparison.CurrentCultureIgnoreCase))
                continue;
            
            // The base for all of this interface's topics. PublishMqttDeletion clears by the same
            // prefix.
            var prefix = $"$SYS/Network/{nic.Name}";
            // Only interfaces that pass the loopback filter are recorded.
            currentNames.Add(nic.Name); // keep track of interfaces that are still present
            
            // The name of the OperationalStatus enum value, such as Up or Down.
            data[$"{prefix}/Status"] = nic.OperationalStatus.ToString();
            // The adapter's description text, published unchanged.
            data[$"{prefix}/Description"] = nic.Description;
            // The bytes are written as dash-separated hex pairs, such as "AA-BB-CC-DD-EE-FF". An
            // adapter without an address gives an empty string.
            data[$"{prefix}/MAC"] = BitConverter.ToString(nic.GetPhysicalAddress().GetAddressBytes());
            // Speed is in bits per second, so 1000000000 becomes "1000 Mbps". Integer division
            // drops any fraction.
            data[$"{prefix}/LinkSpeed"] = $"{nic.Speed / 1000000L} Mbps";
            
            // The IP settings object is fetched once and read by the address, gateway and DNS
            // sections below.
            var ipProps = nic.GetIPProperties();
            // Only the first IPv4 address and its mask are kept. Later IPv4 addresses are skipped.
            string? ipv4Address = null;
            string? ipv4Mask = null;
            // IPv6 topics are numbered from 1, in the order .NET lists the addresses.
            int ipv6Index = 1;
            
            // Each unicast address is sorted by its address family.
            foreach (var addr in ipProps.UnicastAddresses)
            {
                // The address is read once and its family tested below.
                var ip = addr.Address;
                // IPv4 addresses fill the single IPV4/1 slot.
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    // Only the first IPv4 address fills the slot. Later ones are skipped.
                    if (ipv4Address is null)
                    {
                        // The address is stored in dotted form.
                        ipv4Address = ip.ToString();
                        // The mask may be null, which leaves the mask topic to the fallback.
                        ipv4Mask = addr.IPv4Mask?.ToString();
                    }
                }
                else if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                {
                    // Each IPv6 address gets its own numbered topic.
                    data[$"{prefix}/IPV6/{ipv6Index}/IP"] = ip.ToString();
                    // The next IPv6 address gets the following number.
                    ipv6Index++;
                }
            }

            // Written only when an IPv4 address was found.
            if (!string.IsNullOrWhiteSpace(ipv4Address))
                data[$"{prefix}/IPV4/1/IP"] = ipv4Address;
            
            // Written only when a mask was found.
            if (!string.IsNullOrWhiteSpace(ipv4Mask))
                data[$"{prefix}/IPV4/1/SubnetMask"] = ipv4Mask;

            // Linux: `.NET` does not always expose unicast IPv4 on `.NET` 8 runtimes.
            // Fall back to `ip -4 addr show dev <iface> scope global` and parse CIDR.
            var liveIpv4 = TryGetLinuxPrimaryIpv4(nic.Name);
            // When ip reports a global IPv4 address, it replaces both values taken from .NET.
            if (liveIpv4 is not null)
            {
                // Replaces the .NET address.
                data[$"{prefix}/IPV4/1/IP"] = liveIpv4.Value.Ip;
                // Replaces the .NET mask.
                data[$"{prefix}/IPV4/1/SubnetMask"] = liveIpv4.Value.Mask;
            }

            // ✅ Ensure empty values if missing for predefined IP and Mask
            data.TryAdd($"{prefix}/IPV4/1/IP", string.Empty);
            // TryAdd only fills missing keys. Both IPv4 topics therefore always exist, so an
            // address that goes away is published as an empty string.
            data.TryAdd($"{prefix}/IPV4/1/SubnetMask", string.Empty);
            
            // **Gateway**
            int gatewayIndex = 1;
            // Gateways are numbered from 1, in the order .NET lists them.
            foreach (var gateway in ipProps.GatewayAddresses)
            {
                // One topic per gateway address.
                data[$"{prefix}/Gateway/{gatewayIndex}"] = gateway.Address.ToString();
                // The next gateway gets the following number.
                gatewayIndex++;
            }

            // **DNS**
            for (int i = 0; i < ipProps.DnsAddresses.Count; i++)
                data[$"{prefix}/DNS/{i + 1}"] = ipProps.DnsAddresses[i].ToString();
            
            // ✅ Determine if DHCP is active
            data[$"{prefix}/DHCP"] = IsDhcpActive(nic.Name) ? "true" : "false";
            
            // ✅ Publish new MQTT topics immediately
            if (!_knownInterfaces.Contains(nic.Name))
            {
                // Runs without waiting, with the dictionary as it stands. This interface's entries
                // are already complete at this point.
                PublishMqttInterface(nic.Name, data);
            }
        }

        // ✅ Check if any known interfaces are missing
        var missingInterfaces = _knownInterfaces.Except(currentNames).ToList();
        
        // ✅ Publish deletion for missing interfaces
        foreach (string missingIface in missingInterfaces)
        {
            // Runs without waiting. The retained topics under this prefix are cleared on the
            // broker.
            PublishMqttDeletion(missingIface);
            // Removes the name from the known set.
            _knownInterfaces.Remove(missingIface);
        }
    
        // ✅ Replace the known interfaces with the current ones
        _knownInterfaces.Clear();
        // Every name seen in this poll becomes the known set for the next comparison.
        foreach (string iface in currentNames)
        {
            // Adds each current name to the known set.
            _knownInterfaces.Add(iface);
        }

        // The caller merges these entries into that cycle's metrics.
        return data;
    }

    /// <summary>
    /// On Linux, runs "ip -o -4 addr show dev NAME scope global" and turns the first address into
    /// an address and dotted mask. Off Linux, and for a nonzero exit, no output, no match, a bad
    /// prefix or any exception, it returns null and the .NET values stand.
    /// </summary>
    private static (string Ip, string Mask)? TryGetLinuxPrimaryIpv4(string interfaceName)
    {
        // Returns null on other platforms before any process is started.
        if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
            return null;

        try
        {
            // The ip tool is started directly, without a shell, with each argument as its own list
            // item.
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "ip",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            // -o prints one line per address, so ReadLine below gets a whole address entry.
            process.StartInfo.ArgumentList.Add("-o");
            process.StartInfo.ArgumentList.Add("-4");
            process.StartInfo.ArgumentList.Add("addr");
            process.StartInfo.ArgumentList.Add("show");
            process.StartInfo.ArgumentList.Add("dev");
            // The interface name goes in as its own argument.
            process.StartInfo.ArgumentList.Add(interfaceName);
            process.StartInfo.ArgumentList.Add("scope");
            process.StartInfo.ArgumentList.Add("global");

            // Started before the single line is read.
            process.Start();
            // Only the first line, and so the first global IPv4 address, is used.
            var output = process.StandardOutput.ReadLine();
            // Waits for exit so the exit code can be checked.
            process.WaitForExit();

            // A nonzero exit or empty output returns null.
            if (process.ExitCode != 0 || string.IsNullOrWhiteSpace(output))
                return null;

            // Example:
            // 2: eth0    inet 192.168.178.1/24 brd 192.168.178.255 scope global eth0
            var match = System.Text.RegularExpressions.Regex.Match(output, @"\binet\s+(\d+\.\d+\.\d+\.\d+)/(\d{1,2})\b");
            // A line without an inet address and prefix returns null.
            if (!match.Success)
                return null;

            // The dotted address from the first group.
            var ip = match.Groups[1].Value;
            // The regex accepts up to two digits, so this range check rejects values from 33 to
            // 99.
            if (!int.TryParse(match.Groups[2].Value, out var prefix) || prefix is < 0 or > 32)
                return null;

            // For example, a /24 prefix becomes 255.255.255.0.
            return (ip, PrefixToSubnetMask(prefix));
        }
        catch
        {
            // Any failure, including a failed launch, returns null.
            return null;
        }
    }

    /// <summary>
    /// Turns a prefix length into a dotted IPv4 mask. For example, 20 gives 0xFFFFFFFF &lt;&lt; 12
    /// = 0xFFFFF000, which is 255.255.240.0.
    /// </summary>
    private static string PrefixToSubnetMask(int prefix)
    {
        // Handled apart, because C# uses only the low five bits of a shift count. A shift by 32
        // would act as a shift by 0 and give all ones.
        if (prefix <= 0)
            return "0.0.0.0";
        // Handled apart, because 32 - 32 = 0 would leave every bit set anyway.
        if (prefix >= 32)
            return "255.255.255.255";

        // Shifts the ones left so that only the top prefix bits stay set.
        var mask = uint.MaxValue << (32 - prefix);
        // Each byte of the mask is taken out by shifting and masking.
        var b1 = (mask >> 24) & 0xFF;
        var b2 = (mask >> 16) & 0xFF;
        var b3 = (mask >> 8) & 0xFF;
        var b4 = mask & 0xFF;
        // Written out in dotted form.
        return $"{b1}.{b2}.{b3}.{b4}";
    }

    /// <summary>
    /// Reports whether the dnsmasq systemd unit is active. "systemctl is-active --quiet" prints
    /// nothing and returns exit code 0 only when it is. Other platforms and any exception give
    /// false.
    /// </summary>
    private bool IsDhcpServerActive()
    {
        // Off Linux the answer is false, and no process is started.
        if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
            return false;

        try
        {
            // Output is redirected even though --quiet means nothing is printed.
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "systemctl",
                    Arguments = "is-active --quiet dnsmasq",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            // Blocks the poll until systemctl exits.
            process.Start();
            // Waits for systemctl to exit so the exit code can be read.
            process.WaitForExit();

            // The exit code alone carries the result.
            return process.ExitCode == 0; // `0` means service is active.
        }
        catch
        {
            // Any exception gives false.
            return false;
        }
    }

    /// <summary>
    /// Rate-limits network polling. For example, a poll at t=0 sets the next time to t=10, calls
    /// from t=1 to t=9 return false, and t=10 returns true. While an apply is busy the schedule
    /// does not advance, so the first cycle after it ends polls at once if the time has come.
    /// </summary>
    private bool ShouldPollNetworkInfo()
    {
        // UTC, so the interval is not affected by local clock changes.
        var now = DateTime.UtcNow;

        // Skip expensive network inspection during apply to reduce transient DBus pressure.
        if (Backend.Engine.Platform.FunctionFdc.NetworkApplyState.IsBusy)
            return false;

        // Too early: the next poll time has not been reached.
        if (now < _nextNetworkPollAt)
            return false;

        // The next allowed time is set only when this call returns true.
        _nextNetworkPollAt = now.Add(NetworkPollInterval);
        // The caller gathers network details in this cycle.
        return true;
    }
    
    /// <summary>
    /// On Windows it reads the adapter's IPv4 DHCP flag. On Linux and macOS it is true when either
    /// of two lease files exists for the name. Other platforms and any exception give false.
    /// </summary>
    private bool IsDhcpActive(string interfaceName)
    {
        // On Windows the answer comes from the adapter's IPv4 properties.
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
        {
            try
            {
                // Looks up all interfaces again and takes the first with the same name.
                var adapter = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(n => n.Name == interfaceName);

                // A missing adapter gives false, and any exception from the property calls is
                // caught below as false.
                return adapter?.GetIPProperties().GetIPv4Properties().IsDhcpEnabled ?? false;
            }
            catch
            {
                // Any exception gives false.
                return false;
            }
        }

        // Linux and macOS check for lease files.
        if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux) || 
            System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
        {
            // A file system error lands in the catch as false.
            try
            {
                // Check for dhclient or systemd-networkd lease files
                var leaseFile = $"/var/lib/dhcp/dhclient-{interfaceName}.lease";
                // A lease under the systemd netif directory also counts as DHCP.
                var systemdNetworkdLease = $"/run/systemd/netif/leases/{interfaceName}";

                // Only the existence of the files is checked. Their contents are not read.
                return File.Exists(leaseFile) || File.Exists(systemdNetworkdLease);
            }
            catch
            {
                // Any exception gives false.
                return false;
            }
        }

        // Other platforms report false.
        return false;
    }

    /// <summary>
    /// Stops in a fixed order: cancel the service's own token source, pause up to one second, then
    /// let BackgroundService cancel stoppingToken and wait for ExecuteAsync to finish.
    /// </summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // Printed before any cancellation.
        Console.WriteLine("[SysStatusService] Stopping...");

        // Signal cancellation
        await _cancellationTokenSource.CancelAsync();

        // If the host's shutdown token fires during this wait, the wait ends early; it does not
        // throw, as an exception here would end the process unhandled.
        await Task.Delay(1000, cancellationToken).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);

        // Cancels stoppingToken, which ends the loops and monitors, and waits for ExecuteAsync
        await base.StopAsync(cancellationToken);

        // Printed after ExecuteAsync has finished.
        Console.WriteLine("[SysStatusService] Stopped.");
    }

    /// <summary>
    /// Matches "A.B% user, C.D% sys, E.F% idle". MonitorCpuLoadAsync reads groups 1 and 2, the user
    /// and system shares.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"(\d+\.\d+)% user, (\d+\.\d+)% sys, (\d+\.\d+)% idle")]
    private static partial System.Text.RegularExpressions.Regex CpuUsageRegex();
}
