/*
 * Runs a factory-mode hardware service on a Raspberry Pi. It starts only when the database marks
 * the app type as Factory, the board model text names a Raspberry Pi, and the embedded MQTT server
 * has started. It then hooks into every intercepted publish and polls four USB hub ports every 500
 * ms. Each poll classifies a port as empty, holding a device that reports vendor 0a5c and product
 * 2711, or hosting an sd* block device, and publishes the result as a retained message. Publishes
 * on two settings topics either save app state and reboot, or rewrite the Wayfire idle settings to
 * change the screen-off timeout.
 */
using Shared.Database;
using Shared.Tools;
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Extensions.Hosting;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using MQTTnet.Server;
using MQTTnet.Protocol;
using System.Threading.Tasks;

namespace Backend.Engine.Platform.Factory;

public class HardwareFactoryRpi : BackgroundService
{
    private readonly AppDb db;
    private readonly MqttServer mqtt;
    private readonly SaveService saveService;
    private readonly CancellationTokenSource _intervalChangeTokenSource;
    /// <summary>
    /// Set only after the platform, model and MQTT checks pass; until then HandleMqttMessage
    /// ignores every topic.
    /// </summary>
    private bool IsFactory = false;

    public HardwareFactoryRpi(AppDb appDb, MqttServer mqttServer, SaveService saveService)
    {
        db = appDb ?? throw new ArgumentNullException(nameof(appDb));
        mqtt = mqttServer ?? throw new ArgumentNullException(nameof(mqttServer));
        this.saveService = saveService ?? throw new ArgumentNullException(nameof(saveService));

        _intervalChangeTokenSource = new CancellationTokenSource();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The service stays idle unless it runs on Linux and the stored App/Type is exactly
        // "Factory", compared case-sensitively.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || !db.Get("App/Type").Equals("Factory"))
            return;
        try
        {
            // OS Detection
            string osName = File.Exists(StandInBoard.Board.ModelPath) ? await File.ReadAllTextAsync(StandInBoard.Board.ModelPath, stoppingToken) : string.Empty;
            // A missing model file yields empty text, which fails this check, so non-Pi hosts stop
            // here.
            if (!osName.Contains("Raspberry Pi"))
                return;
            Console.WriteLine("[Factory] Running on " + osName);

            // Warm up delay
            while (!mqtt.IsStarted)
                await Task.Delay(500, stoppingToken);

            // The flag is set before subscribing, so the first intercepted publish already passes
            // the IsFactory gate.
            IsFactory = true;
            mqtt.InterceptingPublishAsync += HandleMqttMessage;

            // Main loop
            Console.WriteLine("[Factory] started.");
            // Republishes all four port states on each pass whether or not they changed.
            while (!stoppingToken.IsCancellationRequested)
            {
                UpdatePortStates();
                await Task.Delay(500, stoppingToken);
            }
            Console.WriteLine("[Factory] Stopping...");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Factory] Error: {ex}");
        }
    }

    /// <summary>
    /// Edits the Wayfire config in place so the idle plugin controls the screen. It makes sure the
    /// [core] plugins line lists idle, makes sure an [idle] section exists, then sets three keys in
    /// that section. The timeout is in seconds and is written as given, so -1 is stored literally.
    /// A missing file is only logged, and a failed write is logged rather than thrown.
    /// </summary>
    private static void UpdateScreenTimeout(int timeout)
    {
        if (!File.Exists("/home/appuser/.config/wayfire.ini"))
        {
            Console.WriteLine("Wayfire config not found at /home/appuser/.config/wayfire.ini");
            return;
        }

        Console.WriteLine($"Updating wayfire.ini");
        List<string> lines = File.ReadAllLines("/home/appuser/.config/wayfire.ini").ToList();

        // update both core and idle ini sections for plugins to match
        // plugins = ... + idle
        int coreIndex = lines.FindIndex(l => l.Trim().Equals("[core]", StringComparison.OrdinalIgnoreCase));
        if (coreIndex != -1)
        {
            // The section ends at the next line starting with '[' (a repeated [core] is skipped)
            // or at end of file; only the first plugins key inside it is examined.
            int coreEnd = lines.FindIndex(coreIndex + 1, l => l.StartsWith('[') && !l.Equals("[core]"));
            if (coreEnd == -1) coreEnd = lines.Count;
            for (int i = coreIndex + 1; i < coreEnd; i++)
            {
                if(lines[i].Contains('=') && lines[i].Split('=')[0].Trim().Equals("plugins", StringComparison.OrdinalIgnoreCase))
                {
                    // This is a plain substring test, so the line is left unchanged whenever
                    // "idle" appears anywhere in it.
                    if (!lines[i].Contains("idle"))
                    {
                        Console.WriteLine("Adding missing plugin: idle");
                        lines[i] = lines[i].TrimEnd() + " idle";
                    }
                        
                    break;
                }
            }
        }
        int idleStart = lines.FindIndex(l => l.Trim().Equals("[idle]", StringComparison.OrdinalIgnoreCase));
        // A new section is appended at the end after a blank line; idleStart then points at the
        // header, so its body begins at end of file.
        if (idleStart == -1)
        {
            Console.WriteLine("Adding missing entries for plugin: idle");
            lines.Add("");
            lines.Add("[idle]");
            idleStart = lines.Count - 1;
        }
        int idleEnd = lines.FindIndex(idleStart + 1, l => l.StartsWith('[')); // last line == -1
        // Replaces the first matching key line in the [idle] body with key=value (no spaces), or
        // inserts one at the section's end. Incrementing idleEnd keeps later inserts inside the
        // section and in call order.
        void SetKey(string key, string value)
        {
            int idx = -1;
            for (int i = idleStart + 1; i < idleEnd; i++)
                if (lines[i].Contains('=') && lines[i].Split('=')[0].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    idx = i; break;
                }

            if (idx >= 0 && idx < lines.Count)
                lines[idx] = $"{key}={value}";
            else
            {
                if (idleEnd > lines.Count)
                    idleEnd = lines.Count;
                lines.Insert(idleEnd, $"{key}={value}");
                idleEnd++;
            }
        }
        // SetKey captures idleEnd, so this -1 correction must happen before its first call;
        // otherwise the search loop would not run and Insert(-1) would throw.
        if (idleEnd == -1)
            idleEnd = lines.Count;

        Console.WriteLine("Adding timeout entries for plugin: idle");
        SetKey("dpms_timeout", timeout.ToString()); // adjust idle timeout on rpi in seconds
        SetKey("screensaver_timeout", "-1");
        SetKey("disable_on_fullscreen", "false");

        try
        {
            File.WriteAllLines("/home/appuser/.config/wayfire.ini", lines);
            Console.WriteLine($"Wayfire idle updated: dpms={timeout}");
        }
        catch (Exception ex)
        {
            Console.WriteLine("Failed to write to /home/appuser/.config/wayfire.ini: " + ex.Message);
            Console.WriteLine(ex.StackTrace);
        }
    }

    /// <summary>
    /// Runs a program directly, without a shell, and returns its trimmed standard output, or
    /// "Error: " plus the message when it cannot start. Standard output is read to the end before
    /// WaitForExit, so a full pipe cannot block the child. The exit code is not examined, so a
    /// failing command still returns whatever it printed.
    /// </summary>
    private static string RunCommand(string command, string args)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = command,
                Arguments = args,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var proc = new Process { StartInfo = psi };
            proc.Start();
            string output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            return output.Trim();
        }
        catch (Exception ex)
        {
            return $"Error: {ex.Message}";
        }
    }

    /// <summary>
    /// Runs synchronously on each intercepted publish and always returns a completed task without
    /// altering the message. Only two topics are acted on, and only once IsFactory is set.
    /// </summary>
    private Task HandleMqttMessage(InterceptingPublishEventArgs eventArgs)
    {
        string topic = eventArgs.ApplicationMessage.Topic;
        var segment = eventArgs.ApplicationMessage.Payload;
        string payload = segment.IsEmpty ? string.Empty : Conversion.ByteToString(segment);

        if (!IsFactory)
            return Task.CompletedTask;

        switch (topic)
        {
            case "Settings/RebootSystem":
                Console.WriteLine($"[Factory] Rebooting system.");
                // App state is saved first because the reboot that follows ends the process.
                saveService.SaveApp();
                RebootSystem();
                break;
            case "Settings/ScreenOffTimeout":
                // The payload is whole minutes; non-numeric payloads are ignored.
                if (!int.TryParse(payload, out var timeout))
                    break;
                Console.WriteLine($"[Factory] MQTT update received. Setting screen off timeout to: {timeout}.");
                switch (timeout)
                {
                    case 0:
                        // 0 minutes stores dpms_timeout=-1 rather than 0.
                        UpdateScreenTimeout(-1);
                        break;
                    // Up to 120 minutes is converted to seconds, e.g. 15 -> 900; negative minutes
                    // also match this arm and become negative seconds.
                    case <= 120:
                        UpdateScreenTimeout(timeout * 60);
                        break;
                    // Anything above 120 minutes is capped at 7200 seconds (two hours).
                    default:
                        UpdateScreenTimeout(7200);
                        break;
                }
                break;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Creates an empty FACTORYRESET marker file in /opt/Backend/Inbox, creating the directory if
    /// needed. It then recursively hands the directory to _appuser with mode 775. The chown and
    /// chmod results are ignored; only exceptions from the file steps are logged.
    /// </summary>
    private static void CreateFactoryResetFlag()
    {
        string factoryResetFlagPath = Path.Combine("/opt/Backend/Inbox", "FACTORYRESET");

        try
        {
            if (!Directory.Exists("/opt/Backend/Inbox"))
                Directory.CreateDirectory("/opt/Backend/Inbox");

            // The using block closes the handle at once, leaving a zero-length file.
            using (FileStream fs = File.Create(factoryResetFlagPath))
            {
            }

            RunCommand("chown", "-R _appuser:_appuser /opt/Backend/Inbox");
            RunCommand("chmod", "-R 775 /opt/Backend/Inbox");

            Console.WriteLine("Factory reset flag created.");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Failed to create FACTORYRESET flag: {ex.Message}");
        }
    }

    /// <summary>
    /// Starts sudo reboot without waiting for it or checking its exit code, so the success message
    /// only means the process launched.
    /// </summary>
    private static void RebootSystem()
    {
        try
        {
            ProcessStartInfo psi = new()
            {
                FileName = "sudo",
                ArgumentList = { "reboot" },
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            Process.Start(psi);
            Console.WriteLine("[Factory] Reboot command sent.");
        }
        catch (Exception ex)
        {
            Console.WriteLine("[Factory] Failed to reboot: " + ex.Message);
        }
    }

    /// <summary>
    /// These numeric values are what UpdatePortStates publishes as each port's payload.
    /// </summary>
    private enum UsbPortState
    {
        None = 0,
        Cm4Boot = 1,
        Cm4MassStorage = 2,
    }

    /// <summary>
    /// Classifies sysfs devices 1-1.1 to 1-1.4, then publishes each as a retained USB/Port{n}
    /// message carrying the enum's number. A port whose sysfs directory is absent keeps the array
    /// default, None. The vendor/product match takes priority over the storage check.
    /// </summary>
    private void UpdatePortStates()
    {
        // Initialize states array for 4 user-visible ports
        UsbPortState[] portStates = new UsbPortState[4];

        // Process each physical port (1 to 4)
        for (int physicalPort = 1; physicalPort <= 4; physicalPort++)
        {
            // In sysfs naming this is bus 1, root port 1, then downstream hub port N.
            string usbDevicePath = $"/sys/bus/usb/devices/1-1.{physicalPort}";

            if (!Directory.Exists(usbDevicePath))
                continue;

            // Check for CM4 boot mode (VID 0a5c, PID 2711)
            string vendorIdPath = Path.Combine(usbDevicePath, "idVendor");
            string productIdPath = Path.Combine(usbDevicePath, "idProduct");

            if (File.Exists(vendorIdPath) && File.Exists(productIdPath))
            {
                string vid = File.ReadAllText(vendorIdPath).Trim();
                string pid = File.ReadAllText(productIdPath).Trim();

                if (vid == "0a5c" && pid == "2711")
                {
                    portStates[physicalPort - 1] = UsbPortState.Cm4Boot;
                    continue;
                }
            }

            // Check for storage device on this port
            if (HasMassStorageOnPort(usbDevicePath))
                portStates[physicalPort - 1] = UsbPortState.Cm4MassStorage;
            else
                portStates[physicalPort - 1] = UsbPortState.None;
        }

        // Publish states - reversed order
        for (int i = 0; i < portStates.Length; i++)
        {
            int physicalPort = i + 1;
            int userPort = MapDetectedPortToUserPort(physicalPort);
            // The message is retained, so a client that subscribes later gets the latest state;
            // e.g. physical port 1 publishes to USB/Port4.
            mqtt.InjectApplicationMessage($"USB/Port{userPort}", $"{(int)portStates[i]}", MqttQualityOfServiceLevel.AtMostOnce, true);
        }
    }

    private static int MapDetectedPortToUserPort(int detectedPort)
    {
        // Reverse mapping: 1->4, 2->3, 3->2, 4->1
        return 5 - detectedPort;
    }

    /// <summary>
    /// A port counts as mass storage when some sd* block device's resolved path lies under the
    /// port's resolved sysfs path. Both are symbolic links in sysfs, resolved as realpath does.
    /// </summary>
    private static bool HasMassStorageOnPort(string usbDevicePath)
    {
        // The trailing slash stops a prefix match between sibling ports; e.g. ".../1-1.1/" is not
        // a prefix of ".../1-1.12/...".
        string usbDeviceResolved = RealPath(usbDevicePath) + "/";
        // Check for sd* devices linked to this USB path
        foreach (string sdDevice in Directory.GetDirectories("/sys/block", "sd*"))
        {
            string devicePath = Path.Combine(sdDevice, "device");
            // The device entry may be a link to a directory, so both existence checks are tried;
            // sd* entries without it are skipped.
            if (File.Exists(devicePath) || Directory.Exists(devicePath))
            {
                string resolved = RealPath(devicePath);
                if (resolved.StartsWith(usbDeviceResolved))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// With a null buffer, realpath allocates the result itself, and RealPath frees it.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern IntPtr realpath(string path, IntPtr resolvedPath);

    /// <summary>
    /// Returns the fully resolved path, or the input unchanged when resolution fails.
    /// </summary>
    private static string RealPath(string path)
    {
        IntPtr resolved = realpath(path, IntPtr.Zero);
        if (resolved == IntPtr.Zero)
            return path;
        // The buffer is freed in finally, so it is released even if the string conversion throws.
        try { return Marshal.PtrToStringAnsi(resolved)!; }
        finally { Marshal.FreeHGlobal(resolved); }
    }

    /// <summary>
    /// Unhooks the handler first so no publish reaches it during shutdown. It then cancels and
    /// disposes the local token source and lets the base class stop ExecuteAsync.
    /// </summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        mqtt.InterceptingPublishAsync -= HandleMqttMessage;
        await _intervalChangeTokenSource.CancelAsync();
        _intervalChangeTokenSource.Dispose();
        await base.StopAsync(cancellationToken);
        Console.WriteLine("[Factory] Stopped.");
    }
}
