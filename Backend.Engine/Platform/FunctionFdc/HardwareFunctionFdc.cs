/*
 * Runs the fire damper central's hardware loop on a Raspberry Pi as a hosted background service
 * and connects it to the embedded MQTT broker. After startup checks it opens the LEDs, the RTC and
 * the I/O expander, hooks an intercept on published messages, replays retained settings, then
 * polls every 500 ms to publish digital input edges, chassis temperature, the fault LED state and
 * device health. Incoming messages drive the outputs, terminations, input mapping, screen timeout,
 * backups, updates, reboots and network changes. Network changes are debounced per topic and run
 * through sudo scripts on worker tasks, with one delayed verification pass when a script fails.
 * Zone status, test status and test schedule topics go to the zone and test logic objects, whose
 * results can stop the publish.
 */
using System.Collections.Concurrent;
using System.Device.Gpio;
using System.Device.I2c;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using Iot.Device.Mcp23xxx;
using Iot.Device.Rtc;
using MQTTnet.Protocol;
using MQTTnet.Server;
using Shared.Database;
using Shared.Tools;


using StandInBoard;
using Backend.Engine.Mqtt;

namespace Backend.Engine.Platform.FunctionFdc;

public class HardwareFunctionFdc : BackgroundService
{
    /// <summary>
    /// The constructor throws ArgumentNullException for any null dependency, so these fields are
    /// never null afterwards.
    /// </summary>
    private readonly AppDb db;
    private readonly HistoryDb historyDb;
    private readonly MqttServer mqtt;
    private readonly SaveService saveService;
    private readonly FdcTestReportService _fdcTestReportService;
    private readonly CancellationTokenSource _intervalChangeTokenSource;
    /// <summary>
    /// Set to true only after the expander has been initialised. It gates the device and settings
    /// branch of HandleMqttMessage; the zone topic handling after that branch runs whether it is
    /// set or not.
    /// </summary>
    private bool IsFdc;
    // One pending apply per network topic, so a command supersedes only the one for its own topic
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _networkApplyCts = new();
    /// <summary>
    /// One verification source is shared by both network adapter topics, so scheduling a
    /// verification for eth0 cancels a pending one for eth1, and the reverse.
    /// </summary>
    private CancellationTokenSource? _networkVerifyCts;

    /// <summary>
    /// Both LED pins are driven through the plain GPIO controller, not the expander. The fault LED
    /// is written Low while faults are cached and High otherwise.
    /// </summary>
    private const int LedFault = 25; // red LED
    private const int LedHeartbeat = 16; // green LED

    /// <summary>
    /// These scripts are only run through TryRunSudoScript, which checks that each path exists and
    /// returns false if it does not.
    /// </summary>
    private const string SetHostnameScript = "/usr/local/sbin/set_hostname.sh";
    private const string SetIpSettingsScript = "/usr/local/sbin/set_ip_settings.sh";
    private const string ConfigureDhcpServerScript = "/usr/local/sbin/configure_dhcp_server.sh";

    /// <summary>
    /// Fault cache keyed by service name. A second report for the same service replaces its
    /// message, and the whole map is republished as JSON after each change.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _faults = new();

    // I2C and device configuration
    private const byte I2C_BUS = 1; // RPi GPIO2 (SDA) and GPIO3 (SCL)
    /// <summary>
    /// These are 7-bit addresses on I2C bus 1. The expander and the RTC are opened in ExecuteAsync.
    /// </summary>
    private const byte Mcp23008Address = 0x20; // Digital I/O
    private const byte Ds3231Address = 0x68; // Onboard RTC
    private const byte St25Dv64KcAddress = 0x53; // NFC tag

    /// <summary>
    /// Stays null until ExecuteAsync enables the expander. The setters below dereference it with !,
    /// which relies on the handler being hooked only after this assignment.
    /// </summary>
    private Mcp23008? _mcp; // GPIO

    // Onboard RTC
    private double _ds3231Temperature;
    /// <summary>
    /// Holds the last temperature actually published. Together with _ds3231Temperature it forms a
    /// two-stage 0.1 degree threshold.
    /// </summary>
    private double _ds3231LastTemperature;

    // Digital output
    private byte _gpioState; // Tracks GPIO states (outputs and terminations)

    // Digital inputs
    private bool _di1Raw;
    /// <summary>
    /// _di1Raw is the last level read from the expander and _di1 is that level mapped through
    /// _di1Function. The zone stays 1 until a valid IO/DI1Zone arrives.
    /// </summary>
    private bool _di1;
    private int _di1Zone = 1;
    /// <summary>
    /// Starts as DISABLED, so ProcessDigIn reports DI1 as false until a function arrives on
    /// IO/DI1Function.
    /// </summary>
    private DigitalInputFunction _di1Function = DigitalInputFunction.DISABLED;
    private bool _di2Raw;
    private bool _di2;
    private int _di2Zone = 1;
    private DigitalInputFunction _di2Function = DigitalInputFunction.DISABLED;
    /// <summary>
    /// These mirror the last commanded output levels. The hardware bits are the inverse of these
    /// values; see SetDigitalOutput1.
    /// </summary>
    private bool _do1;
    private bool _do2;

    // NFC tag
    private I2cDevice? _st25; // NFC tag

    // bluetooth scan
    private Task? _bluetoothScanTask;
    private CancellationTokenSource? _bluetoothScanTokenSource;
    private Task? _wifiScanTask;
    private CancellationTokenSource? _wifiScanTokenSource;

    /// <summary>
    /// Created at the start of ExecuteAsync, before the handler is hooked. The loop reads
    /// _zoneLogic.pulseDevices, and the handler passes zone status, test and schedule topics to
    /// these objects.
    /// </summary>
    private ZoneLogic _zoneLogic;
    private TestLogic _testLogic;

    /// <summary>
    /// Built in the constructor on the same broker, so they can publish progress and listings
    /// without waiting for the hardware loop.
    /// </summary>
    private readonly UpdateService updateService;
    private readonly BackupService backupService;

    // Getter für den aktuellen Fehlerstatus
    private bool HasFaults => !_faults.IsEmpty;

    /// <summary>
    /// Only stores the dependencies and builds the update and backup services. No hardware is
    /// touched here; all device access waits for ExecuteAsync.
    /// </summary>
    public HardwareFunctionFdc(AppDb appDb, HistoryDb historyDb, MqttServer mqttServer, SaveService saveService, FdcTestReportService fdcTestReportService)
    {
        db = appDb ?? throw new ArgumentNullException(nameof(appDb));
        this.historyDb = historyDb ?? throw new ArgumentNullException(nameof(historyDb));
        this.mqtt = mqttServer ?? throw new ArgumentNullException(nameof(mqttServer));
        this.saveService = saveService ?? throw new ArgumentNullException(nameof(saveService));
        _fdcTestReportService = fdcTestReportService ?? throw new ArgumentNullException(nameof(fdcTestReportService));
        _intervalChangeTokenSource = new CancellationTokenSource();
        updateService = new UpdateService(mqttServer);
        backupService = new BackupService(mqttServer);
    }


    /// <summary>
    /// Returns quietly, without hooking anything, unless the OS is Linux, App/Type is
    /// FireDamperCentral and the board model contains "Raspberry Pi". The order matters: the broker
    /// must be started before the handler is hooked, and IsFdc and the hook are set before
    /// InitZones and the retained replay. After that it loops every 500 ms until the token is
    /// cancelled.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || !db.Get("App/Type").Equals("FireDamperCentral"))
            return;

        try
        {
            _zoneLogic = new ZoneLogic(db, mqtt);
            _testLogic = new TestLogic(db, mqtt);

            // Try to detect the platform
            var vcgencmdOutput = RunCommand("vcgencmd", "otp_dump");
            // A missing model file gives an empty string. That fails the Raspberry Pi check and
            // ends the service without opening any pin.
            var hardwareModel = File.Exists(Board.ModelPath)
                ? await File.ReadAllTextAsync(Board.ModelPath, stoppingToken)
                : string.Empty;
            if (!hardwareModel.Contains("Raspberry Pi"))
                return;

            Console.WriteLine($"[FunctionFDC] Running on {hardwareModel}");

            // Polls every 500 ms until the broker reports it has started. Cancelling during this
            // wait throws OperationCanceledException, which the first catch below handles.
            while (!mqtt.IsStarted)
            {
                await Task.Delay(500, stoppingToken);
            }

            // Init all connected peripherals
            var gpioController = Board.CreateGpioController();
            gpioController.OpenPin(LedFault, PinMode.Output);
            gpioController.OpenPin(LedHeartbeat, PinMode.Output);


            var ds3231Device = Board.CreateI2cDevice(new I2cConnectionSettings(I2C_BUS, Ds3231Address)); //RTC
            var ds3231Rtc = new Ds3231(ds3231Device);

            var mcp23008Device = Board.CreateI2cDevice(new I2cConnectionSettings(I2C_BUS, Mcp23008Address)); //Digital I/O
            _mcp = new Mcp23008(mcp23008Device, 7, controller: gpioController);
            _mcp.Enable();
            // IODIR bits set to 1 are inputs, so 0x3F leaves only bits 6 and 7 as outputs. These
            // are the bits SetDigitalOutput2 (0x40) and SetDigitalOutput1 (0x80) toggle.
            _mcp.WriteByte(Register.IODIR, 0x3F); // GPIO0 to GPIO5 as input

            // Set MQTT variables
            IsFdc = true;
            // Hooked only after the expander exists and IsFdc is true, so output commands can rely
            // on _mcp.
            mqtt.InterceptingPublishAsync += HandleMqttMessage;

            // Publishes a retained status of "1" for every zone and device stored in the database
            // before the retained settings are replayed.
            InitZones();
            // The retained settings and test schedules were republished before this handler was hooked.
            await MqttHandler.HandRetainedAsync(db, HandleMqttMessage, "IO/+", "Zones/+/TestSchedule");

            Console.WriteLine($"[FunctionFDC] started.");
            // Toggled once per pass, so with the 500 ms delay the heartbeat LED blinks with a
            // one-second period once the app has started.
            var ledHeartbeatState = false;
            while (!stoppingToken.IsCancellationRequested)
            {
                if (gpioController != null && ds3231Rtc != null)
                {
                    // Indicate live status
                    if (db.AppStarted)
                    {
                        gpioController.Write(LedHeartbeat, ledHeartbeatState ? PinValue.High : PinValue.Low);
                        ledHeartbeatState = !ledHeartbeatState;
                    }
                    else
                    {
                        // Until db.AppStarted is true, both LEDs are held High as a steady startup
                        // indication instead of the blink. The fault LED is still rewritten from
                        // the fault cache later in the same pass.
                        gpioController.Write(LedHeartbeat, PinValue.High);
                        gpioController.Write(LedFault, PinValue.High);
                    }

                    // Handle digital inputs
                    var gpioStates = _mcp!.ReadByte(Register.GPIO);
                    var di1 = (gpioStates & 0b0000_0010) != 0;

                    // Publishes only on a raw edge. Raw starts false, so an input that is already
                    // high is published on the first pass and a low one is not. A changed function
                    // is applied only at the next edge. Example: with SENSOR_ALARM_NC, raw going
                    // from true to false gives _di1 true, published as "true" on IO/DI1 and on the
                    // zone alarm topic.
                    if (_di1Raw != di1)
                    {
                        _di1Raw = di1;
                        _di1 = ProcessDigIn(_di1Function, _di1Raw);

                        SendMqttBool("IO/DI1", _di1);
                        // The zone alarm copy is sent only for the two sensor alarm functions. The
                        // other functions publish just IO/DI1.
                        if (_di1Function is DigitalInputFunction.SENSOR_ALARM_NC or DigitalInputFunction.SENSOR_ALARM_NO)
                            SendMqttBool($"Zones/{_di1Zone}/DI1/Alarm", _di1);
                    }

                    var di2 = (gpioStates & 0b0000_0001) != 0;
                    if (_di2Raw != di2)
                    {
                        _di2Raw = di2;
                        _di2 = ProcessDigIn(_di2Function, _di2Raw);

                        SendMqttBool("IO/DI2", _di2);
                        if (_di2Function is DigitalInputFunction.SENSOR_ALARM_NC or DigitalInputFunction.SENSOR_ALARM_NO)
                            SendMqttBool($"Zones/{_di2Zone}/DI2/Alarm", _di2);
                    }

                    // Update chassis temperature if temp has changed
                    var ds3231Temperature = ds3231Rtc.Temperature.DegreesCelsius;

                    // Uses a 0.1 degree hysteresis against the last stored reading. Example: from
                    // 21.30, a reading of 21.34 differs by 0.04 and is ignored; 21.41 is stored
                    // and handed on for publishing.
                    if (Math.Abs(_ds3231Temperature - ds3231Temperature) >= 0.1)
                    {
                        _ds3231Temperature = ds3231Temperature;
                        UpdateChassisTemperature();
                    }

                    // Written on every pass after the branch above, so the fault LED ends each
                    // cycle Low while any fault is cached and High when the cache is empty.
                    gpioController.Write(LedFault, HasFaults ? PinValue.Low : PinValue.High);
                }

                // Runs on every pass, whether or not the hardware branch ran, and drives the
                // 30-second health timeout for each tracked device.
                foreach (var device in _zoneLogic.pulseDevices)
                {
                    DeviceHealthUpdate(device);
                }

                await Task.Delay(500, stoppingToken);
            }


            // Reached when the loop condition sees the token cancelled between two delays.
            Console.WriteLine("[FunctionFDC] Stopping...");
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // A normal stop ends the wait: no error, and the outputs keep their state
            Console.WriteLine("[FunctionFDC] Stopping...");
        }
        catch (Exception ex)
        {
            // Any other exception ends the hardware loop for good. Before leaving, each output
            // whose stored function is INTERNAL_FAULT is published retained as "true". A missing
            // or unparsable function setting parses as 0 and is compared as that enum value.
            Console.WriteLine("[FunctionFDC] Error: " + ex);

            int.TryParse(db.Get("IO/DO1Function"), out var do1Function);
            if ((DigitalOutputFunctionEnum)do1Function == DigitalOutputFunctionEnum.INTERNAL_FAULT)
                mqtt.InjectApplicationMessage("IO/DO1", "true", MqttQualityOfServiceLevel.AtMostOnce, true);

            int.TryParse(db.Get("IO/DO2Function"), out var do2Function);
            if ((DigitalOutputFunctionEnum)do2Function == DigitalOutputFunctionEnum.INTERNAL_FAULT)
                mqtt.InjectApplicationMessage("IO/DO2", "true", MqttQualityOfServiceLevel.AtMostOnce, true);
        }
    }

    /// <summary>
    /// Rewrites each key, so "Zones/3/Name" becomes "Zones/3/Status", published retained as "1".
    /// Every device key matching Zones/+/+/Status is also set to "1". This runs once, at startup.
    /// </summary>
    private void InitZones()
    {
        var zones = db.GetWithPattern("Zones/+/Name");
        foreach (var zone in zones)
        {
            Console.WriteLine($"Initializing zone {zone.Value}");
            mqtt.InjectApplicationMessage(zone.Key.Replace("Name", "Status"), "1", MqttQualityOfServiceLevel.AtMostOnce, true);
        }

        var devices = db.GetWithPattern("Zones/+/+/Status");
        Console.WriteLine($"Initializing devices");
        foreach (var device in devices)
        {
            mqtt.InjectApplicationMessage(device.Key, "1", MqttQualityOfServiceLevel.AtMostOnce, true);
        }
    }

    // After 30s set device health to unknown if it has not been set by a device when status changes,
    // it will then be overwritten
    private void DeviceHealthUpdate(KeyValuePair<int, DeviceStatus> device)
    {
        // Trace with the timestamp at t = 0 s: on the first pass after t = 30 s this branch clears
        // Init, resets the timestamp and returns without publishing. On the next pass Init is
        // false, so Health "2" is published retained and Init is set. Nothing more is sent until
        // the next 30-second window ends.
        if (device.Value.Timestamp.AddSeconds(30) < DateTime.Now)
        {
            device.Value.Init = false;
            device.Value.Timestamp = DateTime.Now;
            return;
        }

        // While Init is true this returns early, so the Health value is injected at most once per
        // window.
        if (device.Value.Init)
            return;

        mqtt.InjectApplicationMessage($"Devices/{device.Key}/Health", "2", MqttQualityOfServiceLevel.AtMostOnce, true);
        device.Value.Init = true;
    }

    /// <summary>
    /// Reads a register by writing its address byte and then reading one byte back from the same
    /// device. _st25 is used directly, with no null check.
    /// </summary>
    public byte ReadRegisterSt25(byte register)
    {
        Span<byte> buffer = stackalloc byte[1];

        _st25.WriteByte(register);
        _st25.Read(buffer);

        return buffer[0];
    }

    /// <summary>
    /// Sends the register byte and the value in a single write transaction, then logs both in hex.
    /// </summary>
    public void WriteRegisterSt25(byte register, byte value)
    {
        Span<byte> txBuffer = stackalloc byte[2];
        txBuffer[0] = register;
        txBuffer[1] = value;

        _st25.Write(txBuffer);

        Console.WriteLine($"Wrote {value:X2} to register {register:X2}");
    }

    /// <summary>
    /// Writes the command byte 0xE0, reads eight bytes back, and returns a heap copy of the stack
    /// buffer.
    /// </summary>
    public byte[] ReadUIDSt25()
    {
        Span<byte> buffer = stackalloc byte[8];
        _st25.WriteByte(0xE0);
        _st25.Read(buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// Releases the NFC device, if one is open, before the base BackgroundService disposal.
    /// </summary>
    public override void Dispose()
    {
        _st25?.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Sets or clears bit 2 of the shadow byte and then writes the whole byte. The port is written
    /// as one unit, and the shadow keeps the other bits as they were. Example: _gpioState 0x80 with
    /// enable gives 0x84.
    /// </summary>
    private void SetBiasTermination(bool enable)
    {
        _gpioState = enable ? (byte)(_gpioState | (1 << 2)) : (byte)(_gpioState & ~(1 << 2));
        _mcp!.WriteByte(Register.GPIO, _gpioState);
    }

    /// <summary>
    /// Same scheme as the bias termination, on bit 3. Example: 0x84 with enable gives 0x8C, and
    /// disabling it again gives 0x84.
    /// </summary>
    private void SetEndTermination(bool enable)
    {
        _gpioState = enable ? (byte)(_gpioState | (1 << 3)) : (byte)(_gpioState & ~(1 << 3));
        _mcp!.WriteByte(Register.GPIO, _gpioState);
    }

    /// <summary>
    /// Active-low: enabling clears bit 7 and disabling sets it. Example: from 0x00, false gives
    /// 0x80 and true gives 0x00 again. The cast needs unchecked because ~0x80 is the int -129,
    /// which is outside the byte range.
    /// </summary>
    private void SetDigitalOutput1(bool enable)
    {
        _do1 = enable;


        if (_do1)
            _gpioState &= unchecked((byte)~0x80);
        else
            _gpioState |= 0x80;

        _mcp!.WriteByte(Register.GPIO, _gpioState);
    }

    /// <summary>
    /// Same active-low scheme for DO2 on bit 6 (0x40). Both setters work on the shared _gpioState,
    /// so neither output overwrites the other's bit.
    /// </summary>
    private void SetDigitalOutput2(bool enable)
    {
        _do2 = enable;
        if (_do2)
            _gpioState &= unchecked((byte)~0x40);
        else
            _gpioState |= 0x40;

        _mcp!.WriteByte(Register.GPIO, _gpioState);
    }


    /// <summary>
    /// Edits the Wayfire ini in place. It makes sure idle is listed in the [core] plugins line,
    /// appends an [idle] section if there is none, then sets three keys inside that section. If the
    /// file is missing it logs and returns without creating one.
    /// </summary>
    private static void UpdateScreenTimeout(int timeout)
    {
        // Path to the file
        var filePath = "/home/vb/.config/wayfire.ini";

        if (!File.Exists(filePath))
        {
            Console.WriteLine("Wayfire config not found at /home/vb/.config/wayfire.ini");
            return;
        }

        Console.WriteLine("Updating wayfire.ini");

        var lines = File.ReadAllLines(filePath).ToList();

        // --- Ensure plugin is enabled ---
        var coreStart = lines.FindIndex(l => l.Trim().Equals("[core]", StringComparison.OrdinalIgnoreCase));
        // Scans only from [core] up to the next section header. The first plugins= line there gets
        // " idle" appended when that text is absent, so "plugins = a b" becomes "plugins = a b
        // idle". With no [core] section or no plugins key, nothing is added.
        if (coreStart != -1)
        {
            var nextSection = lines.FindIndex(coreStart + 1, l => l.StartsWith("[") && !l.Equals("[core]"));
            if (nextSection == -1) nextSection = lines.Count;

            for (var i = coreStart + 1; i < nextSection; i++)
            {
                if (!(lines[i].Contains('=') && lines[i].Split('=')[0].Trim().Equals("plugins", StringComparison.OrdinalIgnoreCase))) continue;
                // This is a substring test, so any plugin name that contains idle counts as
                // present.
                if (lines[i].Contains("idle")) break;
                Console.WriteLine("Adding missing plugin: idle");
                lines[i] = lines[i].TrimEnd() + " idle";
                break;
            }
        }

        var idleStart = lines.FindIndex(l => l.Trim().Equals("[idle]", StringComparison.OrdinalIgnoreCase));

        // --- Ensure idle section exists ---
        if (idleStart == -1)
        {
            // The new section goes after a blank line, and idleStart then points at its header,
            // which is the last line.
            Console.WriteLine("Adding missing entries for plugin: idle");
            lines.Add("");
            lines.Add("[idle]");
            idleStart = lines.Count - 1;
        }

        // idleEnd is the index of the next header after [idle], or -1 when [idle] is the last
        // section. That -1 is replaced by lines.Count before the first SetKey call reads it.
        var idleEnd = lines.FindIndex(idleStart + 1, l => l.StartsWith("["));

        // Helper: creates or updates a key inside idle
        void SetKey(string key, string value)
        {
            int keyLine = -1;
            // Searches only between the [idle] header and idleEnd, so a key with the same name in
            // another section is never touched.
            for (var i = idleStart + 1; i < idleEnd; i++)
            {
                if (!(lines[i].Contains('=') && lines[i].Split('=')[0].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))) continue;
                keyLine = i;
                break;
            }

            if (keyLine >= 0 && keyLine < lines.Count)
            {
                lines[keyLine] = key + "=" + value;
            }
            else
            {
                // A new key is inserted just before the next header, and idleEnd is moved on so
                // the next key lands after it. Example: [idle] at index 10 and the next header at
                // 12: dpms_timeout goes to 12, idleEnd becomes 13, and screensaver_timeout goes to
                // 13.
                if (idleEnd > lines.Count)
                    idleEnd = lines.Count;

                lines.Insert(idleEnd, key + "=" + value);
                idleEnd++;
            }
        }

        if (idleEnd == -1)
            idleEnd = lines.Count;
        
        Console.WriteLine("Adding timeout entries for plugin: idle");
        // dpms_timeout takes the caller's value in seconds. The other two keys are always written
        // as -1 and false, replacing whatever was there.
        SetKey("dpms_timeout", timeout.ToString());
        SetKey("screensaver_timeout", "-1");
        SetKey("disable_on_fullscreen", "false");

        // Only the final write is inside this try; an exception while reading the file is not
        // caught in this method.
        try
        {
            File.WriteAllLines(filePath, lines);
            Console.WriteLine($"Wayfire idle updated: dpms={timeout}");
        }
        catch (Exception ex)
        {
            Console.WriteLine("Failed to write to /home/vb/.config/wayfire.ini: " + ex.Message);
            Console.WriteLine(ex.StackTrace);
        }
    }

    /// <summary>
    /// Runs the program directly, without a shell, reads all of standard output and then waits for
    /// exit. A failure to start comes back as a string starting with "Error: " rather than as an
    /// exception.
    /// </summary>
    private static string RunCommand(string command, string args)
    {
        try
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = command,
                    Arguments = args,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            process.Start();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output.Trim();
        }
        catch (Exception ex)
        {
            return "Error: " + ex.Message;
        }
    }

    /// <summary>
    /// Maps the raw level to a logical active state. NO functions pass the level through, NC
    /// functions invert it, and DISABLED or any other value gives false. Example: AUX_ALARM_NC with
    /// raw false returns true.
    /// </summary>
    private static bool ProcessDigIn(DigitalInputFunction function, bool input)
    {
        switch (function)
        {
            case DigitalInputFunction.SENSOR_ALARM_NO:
            case DigitalInputFunction.AUX_ALARM_NO:
            case DigitalInputFunction.MANUAL_TEST_TRIGGER_NO:
            case DigitalInputFunction.AHU_RUNNING_NO:
                return input;

            case DigitalInputFunction.SENSOR_ALARM_NC:
            case DigitalInputFunction.AUX_ALARM_NC:
            case DigitalInputFunction.MANUAL_TEST_TRIGGER_NC:
            case DigitalInputFunction.AHU_RUNNING_NC:
                return !input;
            case DigitalInputFunction.DISABLED:
            default:
                return false;
        }
    }

    /// <summary>
    /// Publishes a retained "true" or "false" in lower case. When the broker is not running the
    /// value is dropped and not retried.
    /// </summary>
    private void SendMqttBool(string topic, bool payload)
    {
        if (mqtt?.IsStarted != true)
            return;

        mqtt.InjectApplicationMessage(topic, payload.ToString().ToLower(), MqttQualityOfServiceLevel.AtMostOnce, true);
    }

    private void UpdateChassisTemperature()
    {
        if (mqtt?.IsStarted != true)
            return;

        // A second threshold, against the last published value. Example: last published 21.40,
        // stored reading 21.52: the difference is 0.12, so "21.5 ℃" is published and 21.52 is
        // recorded.
        if (Math.Abs(_ds3231Temperature - _ds3231LastTemperature) < 0.1)
            return;

        mqtt.InjectApplicationMessage(
            "$SYS/ChassisTemperature",
            $"{_ds3231Temperature:0.0} ℃",
            MqttQualityOfServiceLevel.AtMostOnce,
            true);

        _ds3231LastTemperature = _ds3231Temperature;
    }


    private void InjectMqttFaults()
    {
        if (mqtt?.IsStarted != true)
            return;

        // Serialising the whole map sends, for example, {"Backup":"disk full"}, and an empty cache
        // sends "{}". Because the message is retained, a new subscriber receives the current set.
        mqtt.InjectApplicationMessage(
            "App/Faults",
            JsonSerializer.Serialize(_faults),
            MqttQualityOfServiceLevel.AtMostOnce,
            true);
    }

    /// <summary>
    /// Track a system-level fault in memory.
    /// </summary>
    public void ReportFault(string serviceName, string errorMessage)
    {
        // Assigning through the indexer adds or replaces, so repeated reports from one service
        // keep a single entry with the newest message.
        _faults[serviceName] = errorMessage;
        InjectMqttFaults();
    }

    /// <summary>
    /// Remove a reported fault when the service recovers.
    /// </summary>
    public void ClearFault(string serviceName)
    {
        // Removing a name that is not present does nothing, but the map is still republished.
        _faults.TryRemove(serviceName, out _);
        InjectMqttFaults();
    }

    /// <summary>
    /// Get a copy of the current system fault cache.
    /// </summary>
    public Dictionary<string, string> GetFaults()
    {
        // Returns a snapshot: later changes to the cache do not show up in the returned
        // dictionary.
        return _faults.ToDictionary(kv => kv.Key, kv => kv.Value);
    }

    /// <summary>
    /// Runs inside the broker's publish path for every message and always returns a completed task;
    /// an empty payload becomes "". In the FDC branch the test report service is asked first, and
    /// if it claims the message the method returns before anything else, including the zone topics.
    /// Otherwise at most one case matches, and a payload that does not parse makes that case break
    /// without a change.
    /// </summary>
    private Task HandleMqttMessage(InterceptingPublishEventArgs eventArgs)
    {
        var topic = eventArgs.ApplicationMessage.Topic;
        var buffer = eventArgs.ApplicationMessage.Payload;
        var payload = buffer.IsEmpty ? string.Empty : buffer.ByteToString();

        if (IsFdc)
        {
            // Zone inputs
            if (_fdcTestReportService.HandleMqttRequest(topic, payload, eventArgs.ClientId))
                return Task.CompletedTask;

            switch (topic)
            {
                case "IO/DO1":
                    // bool.TryParse accepts "true" or "false" regardless of case; any other
                    // payload leaves the output unchanged.
                    if (!bool.TryParse(payload, out var dO1))
                        break;
                    Console.WriteLine(
                        $"[FunctionFDC] MQTT update received. Setting DO1 to: {dO1}."
                    );
                    SetDigitalOutput1(dO1);
                    break;

                case "IO/DO2":
                    if (!bool.TryParse(payload, out var dO2))
                        break;
                    Console.WriteLine(
                        $"[FunctionFDC] MQTT update received. Setting DO2 to: {dO2}."
                    );
                    SetDigitalOutput2(dO2);
                    break;

                case "IO/DI1Zone":
                    if (!int.TryParse(payload, out var dI1Zone))
                        break;
                    Console.WriteLine(
                        $"[FunctionFDC] MQTT update received. Setting DI1 Zone to: {dI1Zone}."
                    );
                    //check if it is actually a zone
                    if (dI1Zone > 100 || dI1Zone <= 0)
                        break;
                    // Only 1 through 100 is accepted. An out-of-range value is logged above, but
                    // the previous zone stays in effect.
                    _di1Zone = dI1Zone;
                    break;

                case "IO/DI2Zone":
                    if (!int.TryParse(payload, out var dI2Zone))
                        break;
                    Console.WriteLine(
                        $"[FunctionFDC] MQTT update received. Setting DI2 Zone to: {dI2Zone}."
                    );
                    //check if it is actually a zone
                    if (dI2Zone > 100 || dI2Zone <= 0)
                        break;
                    _di2Zone = dI2Zone;
                    break;

                case "IO/DI1Function":
                    if (!int.TryParse(payload, out var dI1Function))
                        break;
                    Console.WriteLine(
                        $"[FunctionFDC] MQTT update received. Setting DI1 Function to: {dI1Function}."
                    );

                    // Only 1 through 9 is accepted and cast straight to the enum. The new function
                    // changes how the next input edge is mapped; the current logical value is not
                    // recomputed.
                    if (dI1Function is > 9 or <= 0)
                        break;
                    _di1Function = (DigitalInputFunction)dI1Function;
                    break;

                case "IO/DI2Function":
                    if (!int.TryParse(payload, out var dI2Function))
                        break;
                    Console.WriteLine(
                        $"[FunctionFDC] MQTT update received. Setting DI2 Function to: {dI2Function}."
                    );
                    if (dI2Function is > 9 or <= 0)
                        break;
                    _di2Function = (DigitalInputFunction)dI2Function;
                    break;

                case "IO/BiasTerm":
                    if (!bool.TryParse(payload, out var biasTerm))
                        break;
                    Console.WriteLine(
                        $"[FunctionFDC] MQTT update received. Setting Bias terminator to: {biasTerm}."
                    );
                    // Writes the expander port at once, and the new bit is kept in _gpioState for
                    // later writes.
                    SetBiasTermination(biasTerm);
                    break;

                case "IO/EndTerm":
                    if (!bool.TryParse(payload, out var endTerm))
                        break;
                    Console.WriteLine(
                        $"[FunctionFDC] MQTT update received. Setting end terminator to: {endTerm}."
                    );
                    SetEndTermination(endTerm);
                    break;

                case "Settings/RebootSystem":
                    Console.WriteLine($"[FunctionFDC] Rebooting system.");
                    // The app state is saved first so that it is on disk before the reboot is
                    // requested.
                    saveService.SaveApp();
                    RebootSystem();
                    break;

                case "Settings/ScreenOffTimeout":
                    if (!int.TryParse(payload, out var screenTimeout))
                        break;
                    // check if config entry exists
                    var dbParsed = int.TryParse(db.Get("Settings/ScreenOffTimeout"), out var dbScreenTimeout);
                    // leave early if parsed output from config and payload are the same
                    if (dbParsed && dbScreenTimeout == screenTimeout)
                        break;
                    Console.WriteLine(
                        $"[FunctionFDC] MQTT update received. Setting screen off timeout to: {screenTimeout}."
                    );

                    // Converts minutes to seconds with a cap. 0 gives -1, 5 gives 300, 120 gives
                    // 7200, and anything above 120 also gives 7200. A negative payload passes
                    // through as negative seconds, so -2 gives -120.
                    if (screenTimeout <= 120)
                        UpdateScreenTimeout(screenTimeout == 0 ? -1 : screenTimeout * 60);
                    else
                    {
                        UpdateScreenTimeout(7200);
                    }

                    break;

                case "Settings/Network/Hostname":
                case "Settings/Network/eth0":
                case "Settings/Network/eth1":
                    // The three network topics are debounced per topic and applied on a worker
                    // task, outside this publish path.
                    ScheduleNetworkApplyFromCommand(topic, payload);
                    break;

                case "Settings/FactoryReset":
                    Console.WriteLine($"[FunctionFDC] Resetting to factory settings.");
                    // A failure to create the flag is only logged, and the reboot follows either
                    // way.
                    CreateFactoryResetFlag();
                    RebootSystem();
                    break;

                // Update
                case "Settings/Updates/UpdateSystem":
                    Console.WriteLine("[FunctionFDC] Checking for system updates.");
                    // The update check is started without being awaited, so this case returns at
                    // once.
                    updateService.CheckForUpdatesAsync();
                    break;

                case "Settings/Updates/RunUpdateSystem":
                    Console.WriteLine("[FunctionFDC] Updating system.");
                    // Run apart from the broker's publish path, which would stall every other message meanwhile
                    _ = Task.Run(async () =>
                    {
                        if (await updateService.RunUpdateAsync())
                            RebootSystem();
                    });
                    break;

                // Backup
                case "Settings/BackupService/StartBackup":
                    Console.WriteLine("[FunctionFDC] backing up data.");
                    // Progress messages are not retained: "0" before saving and "50" after
                    // SaveApp. The backup listing is republished after StartBackup whatever its
                    // result.
                    mqtt.InjectApplicationMessage($"Settings/BackupService/BackupProgress", "0", MqttQualityOfServiceLevel.AtMostOnce, false);
                    saveService.SaveApp();
                    mqtt.InjectApplicationMessage($"Settings/BackupService/BackupProgress", "50", MqttQualityOfServiceLevel.AtMostOnce, false);
                    backupService.StartBackup(db.Get("Settings/Name"), out var msg);
                    backupService.ListBackupsAsJson();
                    break;

                case "Settings/BackupService/ListBackups":
                    backupService.ListBackupsAsJson();
                    break;

                case "Settings/BackupService/FormatSdCard":
                    Console.WriteLine("[FunctionFDC] Formatting SD card.");
                    // The status text returned by FormatSdCard is published retained, and then the
                    // backup list is refreshed.
                    backupService.FormatSdCard(out var status);
                    mqtt.InjectApplicationMessage($"Settings/BackupService/FormatSdCardStatus", status, MqttQualityOfServiceLevel.AtMostOnce, true);
                    backupService.ListBackupsAsJson();
                    break;

                case "Settings/BackupService/RestoreBackup":
                    Console.WriteLine("[FunctionFDC] Restoring system from " + payload + ".");
                    // The reboot follows the restore call without any check of its outcome.
                    backupService.RestoreBackup(payload);
                    RebootSystem();
                    break;

                case "Settings/BackupService/DeleteBackup":
                    Console.WriteLine("[FunctionFDC] Deleting backup file " + payload + ".");
                    BackupService.DeleteBackup(payload);
                    break;

                case "Settings/BackupService/EjectSdCard":
                    Console.WriteLine("[FunctionFDC] Ejecting SD Card.");
                    backupService.EjectSdCard();
                    break;
            }
        }

        // Zone lifecycle inputs
        if (topic.StartsWith("Zones/") && topic.EndsWith("/Status"))
        {
            eventArgs.ProcessPublish = _zoneLogic.ProcessZone(topic, payload);
        }
        else if (topic.StartsWith("Zones/") && topic.EndsWith("/TestStatus"))
        {
            var parts = topic.Split('/');
            // Only three-part topics such as Zones/4/TestStatus qualify. The report service is
            // told about every such change, and a status of "2" also starts a test run for that
            // zone.
            if (parts.Length == 3)
            {
                var zoneId = parts[1];
                _fdcTestReportService.OnZoneTestStatusChanged(zoneId, payload);
                if (payload.Equals("2"))
                    _testLogic.RunTest(zoneId);
            }
        }
        else if (topic.StartsWith("Zones/") && topic.EndsWith("/TestSchedule"))
        {
            Console.WriteLine("[FunctionFDC] Schedule edited.");
            // Result waits synchronously for the schedule check, and its boolean decides whether
            // the edited schedule is published.
            eventArgs.ProcessPublish = _testLogic.CheckSchedule().Result;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Creates an empty FACTORYRESET file in the update inbox, creating the directory if needed; an
    /// existing file is truncated to zero length. Ownership and mode are then set recursively on
    /// the inbox, and the results of those commands are ignored.
    /// </summary>
    private static void CreateFactoryResetFlag()
    {
        var flagPath = Path.Combine(UpdateService.InboxDir, "FACTORYRESET");

        try
        {
            if (!Directory.Exists(UpdateService.InboxDir))
                Directory.CreateDirectory(UpdateService.InboxDir);

            using (File.Create(flagPath))
            {
            } // create or truncate the file

            RunCommand("chown", $"-R _vb:_vb {UpdateService.InboxDir}");
            RunCommand("chmod", $"-R 775 {UpdateService.InboxDir}");

            Console.WriteLine("Factory reset flag created.");
        }
        catch (Exception ex)
        {
            Console.WriteLine("Failed to create FACTORYRESET flag: " + ex.Message);
        }
    }

    private void ScheduleNetworkApplyFromCommand(string topic, string payload)
    {
        // An earlier apply that is still pending for this topic is cancelled and disposed before a
        // new source is registered. Example: two eth0 commands 100 ms apart means the first is
        // cancelled during its delay and only the second is applied. The source stays in the
        // dictionary after it finishes, until it is replaced or the service stops.
        if (_networkApplyCts.TryRemove(topic, out var pending))
        {
            pending.Cancel();
            pending.Dispose();
        }
        var applyCts = new CancellationTokenSource();
        _networkApplyCts[topic] = applyCts;
        var token = applyCts.Token;

        // The token is also given to Task.Run, so a cancel that comes before the task starts ends
        // it without running the body.
        _ = Task.Run(async () =>
        {
            try
            {
                // Let retained command delivery settle before touching the network.
                await Task.Delay(300, token);
                ApplyNetworkCommand(topic, payload);
            }
            catch (OperationCanceledException)
            {
                // A newer command for the same topic arrived before the delay elapsed.
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[FunctionFDC] Failed to apply network command: {ex.Message}");
            }
        }, token);
    }

    /// <summary>
    /// Compares the desired settings (payload fields, falling back to the stored $SYS values) with
    /// the current stored values and runs scripts only for what differs. The verification pass
    /// calls it again with isVerificationPass set to true, so that pass never schedules another.
    /// </summary>
    private void ApplyNetworkCommand(string topic, string payload, bool isVerificationPass = false)
    {
        var anyChanged = false;
        var networkIpChanged = false;
        var allScriptsSucceeded = true;

        if (topic == "Settings/Network/Hostname")
        {
            // The desired name is compared, ignoring case, with /etc/hostname or the machine name,
            // falling back to the stored hostname. A blank payload does nothing, and this branch
            // returns before any verification logic.
            var desiredHostname = payload.Trim();
            var currentHostname = FirstNotEmpty(
                GetCurrentSystemHostname(),
                db.Get("$SYS/Network/Hostname"));

            if (!string.IsNullOrWhiteSpace(desiredHostname)
                && !string.Equals(desiredHostname, currentHostname, StringComparison.OrdinalIgnoreCase))
            {
                anyChanged = true;
                TryRunSudoScript(SetHostnameScript, desiredHostname);
            }

            return;
        }

        if (topic == "Settings/Network/eth1")
        {
            var lan1Payload = GetNetworkAdapterPayload(payload, topic);
            if (lan1Payload == null)
                return;

            // Null when systemctl cannot be run. The desired server state then comes from the
            // payload or defaults to false, and dhcpServerChanged stays false because the actual
            // state is unknown.
            var serviceDhcpEnabled = GetDhcpServerState();
            var desiredDhcpServerEnabled = lan1Payload.DhcpServer ?? serviceDhcpEnabled ?? false;

            // Missing payload fields fall back to the stored values, so a payload with only dns1
            // can change DNS alone. The core change flag becomes true only if that value differs
            // from the stored DNS/1.
            var desiredLan1Ip = FirstNotEmpty(lan1Payload.Ip, db.Get("$SYS/Network/eth1/IPV4/1/IP"));
            var desiredLan1Subnet = FirstNotEmpty(lan1Payload.Subnet, db.Get("$SYS/Network/eth1/IPV4/1/SubnetMask"));
            var desiredLan1Gateway = FirstNotEmpty(lan1Payload.Gateway, db.Get("$SYS/Network/eth1/Gateway/1"));
            var desiredLan1Dns1 = FirstNotEmpty(lan1Payload.Dns1, db.Get("$SYS/Network/eth1/DNS/1"));
            var desiredLan1Dns2 = FirstNotEmpty(lan1Payload.Dns2, db.Get("$SYS/Network/eth1/DNS/2"));

            var currentLan1Ip = db.Get("$SYS/Network/eth1/IPV4/1/IP").Trim();
            var currentLan1Subnet = db.Get("$SYS/Network/eth1/IPV4/1/SubnetMask").Trim();
            var currentLan1Gateway = db.Get("$SYS/Network/eth1/Gateway/1").Trim();
            var currentLan1Dns1 = db.Get("$SYS/Network/eth1/DNS/1").Trim();
            var currentLan1Dns2 = db.Get("$SYS/Network/eth1/DNS/2").Trim();

            var dhcpServerChanged = serviceDhcpEnabled.HasValue
                                    && desiredDhcpServerEnabled != serviceDhcpEnabled.Value;
            var lan1CoreChanged = desiredLan1Ip != currentLan1Ip
                                  || desiredLan1Subnet != currentLan1Subnet
                                  || desiredLan1Gateway != currentLan1Gateway
                                  || desiredLan1Dns1 != currentLan1Dns1
                                  || desiredLan1Dns2 != currentLan1Dns2;

            // Starts true only when nothing changed. If a change is skipped because IP or subnet
            // is empty, it stays false, so that case alone does not trigger the DHCP step below.
            var lan1CoreSucceeded = !lan1CoreChanged;

            if (lan1CoreChanged)
            {
                if (string.IsNullOrWhiteSpace(desiredLan1Ip)
                    || string.IsNullOrWhiteSpace(desiredLan1Subnet))
                {
                    Console.WriteLine(
                        "[FunctionFDC] LAN1 changed, but IP or subnet is empty. Skipping LAN1 apply.");
                }
                else
                {
                    anyChanged = true;
                    networkIpChanged = true;
                    lan1CoreSucceeded = TryRunSudoScript(
                        SetIpSettingsScript,
                        "eth1",
                        "static",
                        desiredLan1Ip,
                        desiredLan1Subnet,
                        NormalizeIpv4OrDefault(desiredLan1Gateway),
                        NormalizeIpv4OrDefault(desiredLan1Dns1),
                        NormalizeIpv4OrDefault(string.IsNullOrWhiteSpace(desiredLan1Dns2)
                            ? desiredLan1Dns1
                            : desiredLan1Dns2));
                    allScriptsSucceeded &= lan1CoreSucceeded;
                }
            }

            // If DHCP server changes while LAN1 network settings changed later,
            // configure DHCP after the static IP apply so the service matches the config.
            if (dhcpServerChanged || (lan1CoreChanged && lan1CoreSucceeded))
            {
                // DHCP is reconfigured when the server state differs, or after a successful static
                // change so that it follows the new address. The retained DHCPServer topic is
                // updated only when an actual state change succeeded.
                anyChanged = true;
                var dhcpSucceeded = TryConfigureDhcpServer("eth1", desiredDhcpServerEnabled);
                if (dhcpServerChanged && dhcpSucceeded)
                    mqtt.InjectApplicationMessage("$SYS/Network/eth1/DHCPServer",
                        desiredDhcpServerEnabled ? "true" : "false", MqttQualityOfServiceLevel.AtMostOnce, true);
            }

            // A verification is scheduled only when an IP script ran and a script failed, and only
            // if this is not already a verification pass.
            if (anyChanged && networkIpChanged && !allScriptsSucceeded && !isVerificationPass)
                ScheduleNetworkVerification(topic, payload);

            return;
        }

        if (topic == "Settings/Network/eth0")
        {
            var lan2Payload = GetNetworkAdapterPayload(payload, topic);
            if (lan2Payload == null)
                return;

            // ParseBool treats anything other than "true" as false, so a missing stored value
            // counts as static for eth0.
            var currentLan2Dhcp = ParseBool(db.Get("$SYS/Network/eth0/DHCP"));
            var desiredLan2Dhcp = lan2Payload.Dhcp ?? currentLan2Dhcp;
            var desiredLan2Ip = FirstNotEmpty(lan2Payload.Ip, db.Get("$SYS/Network/eth0/IPV4/1/IP"));
            var desiredLan2Subnet = FirstNotEmpty(lan2Payload.Subnet, db.Get("$SYS/Network/eth0/IPV4/1/SubnetMask"));
            var desiredLan2Gateway = FirstNotEmpty(lan2Payload.Gateway, db.Get("$SYS/Network/eth0/Gateway/1"));
            var desiredLan2Dns1 = FirstNotEmpty(lan2Payload.Dns1, db.Get("$SYS/Network/eth0/DNS/1"));
            var desiredLan2Dns2 = FirstNotEmpty(lan2Payload.Dns2, db.Get("$SYS/Network/eth0/DNS/2"));

            var currentLan2Ip = db.Get("$SYS/Network/eth0/IPV4/1/IP").Trim();
            var currentLan2Subnet = db.Get("$SYS/Network/eth0/IPV4/1/SubnetMask").Trim();
            var currentLan2Gateway = db.Get("$SYS/Network/eth0/Gateway/1").Trim();
            var currentLan2Dns1 = db.Get("$SYS/Network/eth0/DNS/1").Trim();
            var currentLan2Dns2 = db.Get("$SYS/Network/eth0/DNS/2").Trim();

            var lan2CoreChanged = desiredLan2Dhcp != currentLan2Dhcp
                                  || desiredLan2Ip != currentLan2Ip
                                  || desiredLan2Subnet != currentLan2Subnet
                                  || desiredLan2Gateway != currentLan2Gateway
                                  || desiredLan2Dns1 != currentLan2Dns1
                                  || desiredLan2Dns2 != currentLan2Dns2;

            if (lan2CoreChanged)
            {
                // DHCP mode passes only the interface and the mode. Any field difference while
                // DHCP is wanted reruns the dhcp script.
                if (desiredLan2Dhcp)
                {
                    anyChanged = true;
                    networkIpChanged = true;
                    var dhcpSucceeded = TryRunSudoScript(
                        SetIpSettingsScript,
                        "eth0",
                        "dhcp");
                    allScriptsSucceeded &= dhcpSucceeded;
                }
                else if (string.IsNullOrWhiteSpace(desiredLan2Ip)
                         || string.IsNullOrWhiteSpace(desiredLan2Subnet))
                {
                    Console.WriteLine(
                        "[FunctionFDC] LAN2 static selected, but IP or subnet is empty. Skipping LAN2 apply.");
                }
                else
                {
                    anyChanged = true;
                    networkIpChanged = true;
                    var staticSucceeded = TryRunSudoScript(
                        SetIpSettingsScript,
                        "eth0",
                        "static",
                        desiredLan2Ip,
                        desiredLan2Subnet,
                        NormalizeIpv4OrDefault(desiredLan2Gateway),
                        NormalizeIpv4OrDefault(desiredLan2Dns1),
                        NormalizeIpv4OrDefault(string.IsNullOrWhiteSpace(desiredLan2Dns2)
                            ? desiredLan2Dns1
                            : desiredLan2Dns2));
                    allScriptsSucceeded &= staticSucceeded;
                }
            }

            if (anyChanged && networkIpChanged && !allScriptsSucceeded && !isVerificationPass)
                ScheduleNetworkVerification(topic, payload);

            return;
        }
    }

    /// <summary>
    /// Reruns the same topic and payload once after 12 s. Differences that remain are applied
    /// again, and a failure in that pass does not schedule another. A later request for any topic
    /// cancels this one.
    /// </summary>
    private void ScheduleNetworkVerification(string topic, string payload)
    {
        _networkVerifyCts?.Cancel();
        _networkVerifyCts?.Dispose();
        _networkVerifyCts = new CancellationTokenSource();
        var token = _networkVerifyCts.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(12), token);
                ApplyNetworkCommand(topic, payload, isVerificationPass: true);
            }
            catch (OperationCanceledException)
            {
                // A newer command superseded this verification pass.
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[FunctionFDC] Failed to verify network settings after apply: {ex.Message}");
            }
        }, token);
    }

    private static bool ParseBool(string value)
    {
        // Accepts "true" in any case; null, empty or other text gives false.
        return bool.TryParse(value, out var parsed) && parsed;
    }

    /// <summary>
    /// Maps the JSON to NetworkAdapterPayload ignoring property-name case. A blank payload,
    /// malformed JSON or a JSON null gives null, and the caller then does nothing.
    /// </summary>
    private NetworkAdapterPayload? GetNetworkAdapterPayload(string payload, string topic)
    {
        if (string.IsNullOrWhiteSpace(payload))
            return null;

        try
        {
            return JsonSerializer.Deserialize<NetworkAdapterPayload>(payload, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[FunctionFDC] Invalid network payload on {topic}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Returns the first value that is not null or blank, trimmed. For example, (" ", " abc ")
    /// gives "abc", and all-blank input gives "".
    /// </summary>
    private static string FirstNotEmpty(params string[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }

        return string.Empty;
    }

    /// <summary>
    /// On Linux it prefers the trimmed /etc/hostname, otherwise the machine name. An exception
    /// gives "", which makes the caller fall back to the stored hostname.
    /// </summary>
    private static string GetCurrentSystemHostname()
    {
        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) && File.Exists("/etc/hostname"))
            {
                var value = File.ReadAllText("/etc/hostname").Trim();
                if (!string.IsNullOrWhiteSpace(value))
                    return value;
            }

            return Environment.MachineName.Trim();
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Only a literal IPv4 address is kept, returned trimmed; IPv6 or unparsable text gives the
    /// fallback 0.0.0.0.
    /// </summary>
    private static string NormalizeIpv4OrDefault(string? value, string fallback = "0.0.0.0")
    {
        var normalized = value?.Trim();
        if (!string.IsNullOrWhiteSpace(normalized)
            && IPAddress.TryParse(normalized, out var parsed)
            && parsed.AddressFamily == AddressFamily.InterNetwork)
            return normalized;

        return fallback;
    }

    /// <summary>
    /// systemctl is-active --quiet exits with 0 only when the unit is active, so the exit code
    /// alone gives true or false. A failure to start the process gives null.
    /// </summary>
    private static bool? GetDhcpServerState()
    {
        try
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "systemctl",
                    ArgumentList = { "is-active", "--quiet", "dnsmasq" },
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            process.Start();
            process.WaitForExit();

            return process.ExitCode == 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[FunctionFDC] Failed to read DHCP server state: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Turns the flag into "on" or "off". A missing script is logged and reported as false before
    /// TryRunSudoScript is called.
    /// </summary>
    private static bool TryConfigureDhcpServer(string interfaceName, bool enabled)
    {
        var dhcpState = enabled ? "on" : "off";

        if (File.Exists(ConfigureDhcpServerScript))
        {
            return TryRunSudoScript(ConfigureDhcpServerScript, interfaceName, dhcpState);
        }

        Console.WriteLine($"[FunctionFDC] Script not found: {ConfigureDhcpServerScript}");
        return false;
    }

    /// <summary>
    /// Runs sudo with the script path and each argument as separate argv entries, so no shell
    /// quoting applies. Enter and Exit bracket every call, with Exit in finally so it runs on every
    /// return and exception. A nonzero exit code returns false and logs stderr.
    /// </summary>
    private static bool TryRunSudoScript(string scriptPath, params string[] arguments)
    {
        NetworkApplyState.Enter();

        try
        {
            if (!File.Exists(scriptPath))
            {
                Console.WriteLine($"[FunctionFDC] Script not found: {scriptPath}");
                return false;
            }

            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "sudo",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };

            process.StartInfo.ArgumentList.Add(scriptPath);
            foreach (var argument in arguments)
                process.StartInfo.ArgumentList.Add(argument);

            process.Start();

            var output = process.StandardOutput.ReadToEnd().Trim();
            var error = process.StandardError.ReadToEnd().Trim();

            process.WaitForExit();

            if (!string.IsNullOrWhiteSpace(output))
                Console.WriteLine($"[FunctionFDC] {Path.GetFileName(scriptPath)}: {output}");

            if (process.ExitCode != 0)
            {
                Console.WriteLine(
                    $"[FunctionFDC] {Path.GetFileName(scriptPath)} failed with exit code {process.ExitCode}. {error}");
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[FunctionFDC] Failed running {Path.GetFileName(scriptPath)}: {ex.Message}");
            return false;
        }
        finally
        {
            NetworkApplyState.Exit();
        }
    }

    /// <summary>
    /// Starts sudo reboot and returns without waiting for it or checking its exit code; only a
    /// failure to start it is logged.
    /// </summary>
    private static void RebootSystem()
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "sudo",
                ArgumentList = { "reboot" },
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            Process.Start(psi);
            Console.WriteLine("[FunctionFDC] Reboot command sent.");
        }
        catch (Exception ex)
        {
            Console.WriteLine("[FunctionFDC] Failed to reboot: " + ex.Message);
        }
    }

    /// <summary>
    /// Unhooks the handler first so no new command can schedule network work while the pending
    /// applies and the verification are being cancelled. The base StopAsync then cancels the
    /// stopping token that ExecuteAsync watches.
    /// </summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        mqtt.InterceptingPublishAsync -= HandleMqttMessage;
        foreach (var pending in _networkApplyCts.Values)
        {
            pending.Cancel();
            pending.Dispose();
        }
        _networkVerifyCts?.Cancel();
        _networkVerifyCts?.Dispose();
        await _intervalChangeTokenSource.CancelAsync();
        _intervalChangeTokenSource.Dispose();

        await base.StopAsync(cancellationToken);
        Console.WriteLine("[FunctionFDC] Stopped.");
    }

    /// <summary>
    /// The shape of the network command JSON. Every field is nullable, and a missing field means
    /// the stored value is kept. Dhcp is read only for eth0 and DhcpServer only for eth1.
    /// </summary>
    private sealed class NetworkAdapterPayload
    {
        public bool? Dhcp { get; set; }
        public bool? DhcpServer { get; set; }
        public string? Ip { get; set; }
        public string? Subnet { get; set; }
        public string? Gateway { get; set; }
        public string? Dns1 { get; set; }
        public string? Dns2 { get; set; }
    }
}
