// Stand-in for the Raspberry Pi board: its GPIO, its I2C devices and its model text, chosen by
// HARDWARE_STANDIN=1; unset, each call gives what the board itself has. A person sets the
// MCP23008's input bits and the DS3231's temperature in standin-board.json in the program's working
// folder ({"inputs": 2, "temperature": 24.5}), and reads pins and registers in
// standin-board-state.json beside it.
using System.Device.Gpio;
using System.Device.I2c;
using System.Text.Json;

namespace StandInBoard;

public static class Board
{
    public static bool Enabled => Environment.GetEnvironmentVariable("HARDWARE_STANDIN") == "1";

    private static readonly Lazy<StandInGpioDriver> Driver = new(() => new StandInGpioDriver());
    internal static readonly Dictionary<int, StandInI2cDevice> I2c = new();

    public static string InputsPath => Path.GetFullPath("standin-board.json");
    public static string StatePath => Path.GetFullPath("standin-board-state.json");

    /// <summary>The board model file: the stand-in's names a Raspberry Pi.</summary>
    public static string ModelPath
    {
        get
        {
            if (!Enabled) return "/proc/device-tree/model";
            string path = Path.Combine(Path.GetTempPath(), "standin-board-model");
            File.WriteAllText(path, "Raspberry Pi 4 Model B Rev 1.5 (stand-in board)");
            return path;
        }
    }

    public static GpioController CreateGpioController() => Enabled ? new GpioController(Driver.Value) : new GpioController();

    public static I2cDevice CreateI2cDevice(I2cConnectionSettings settings)
    {
        if (!Enabled) return I2cDevice.Create(settings);
        lock (I2c)
        {
            if (!I2c.TryGetValue(settings.DeviceAddress, out var device))
                I2c[settings.DeviceAddress] = device = new StandInI2cDevice(settings);
            return device;
        }
    }

    /// <summary>What a person set in standin-board.json; missing values keep their defaults.</summary>
    internal static (byte Inputs, double Temperature) ReadInputs()
    {
        try
        {
            using var json = JsonDocument.Parse(File.ReadAllText(InputsPath));
            var root = json.RootElement;
            return (root.TryGetProperty("inputs", out var i) ? i.GetByte() : (byte)0,
                    root.TryGetProperty("temperature", out var t) ? t.GetDouble() : 25.0);
        }
        catch (Exception) { return (0, 25.0); }
    }

    private static readonly object StateLock = new();

    internal static void WriteState()
    {
        var state = new
        {
            pins = Driver.IsValueCreated ? Driver.Value.Pins() : new Dictionary<int, bool>(),
            i2c = I2c.ToDictionary(d => $"0x{d.Key:X2}", d => d.Value.Registers())
        };
        // Written beside and moved in, so that a reader never sees it half written.
        lock (StateLock)
        {
            try
            {
                File.WriteAllText(StatePath + ".new", JsonSerializer.Serialize(state));
                File.Move(StatePath + ".new", StatePath, true);
            }
            catch (IOException) { }
        }
    }
}

/// <summary>
/// An I2C device that keeps 256 registers: a write's first byte picks the register, the rest are
/// written from there on; a read goes on from the register picked. At 0x20 it behaves as the
/// MCP23008 (GPIO writes land in OLAT, GPIO reads give OLAT's output bits and the input bits from
/// standin-board.json), at 0x68 as the DS3231 (temperature registers 0x11 and 0x12 from that file).
/// </summary>
public sealed class StandInI2cDevice : I2cDevice
{
    private const byte Iodir = 0x00, Gpio = 0x09, Olat = 0x0A, TempMsb = 0x11, TempLsb = 0x12;
    private readonly byte[] _registers = new byte[256];
    private byte _pointer;

    public StandInI2cDevice(I2cConnectionSettings settings)
    {
        ConnectionSettings = settings;
        if (settings.DeviceAddress == 0x20) _registers[Iodir] = 0xFF;
    }

    public override I2cConnectionSettings ConnectionSettings { get; }

    internal Dictionary<string, byte> Registers()
    {
        lock (_registers)
            return _registers.Select((value, register) => (value, register)).Where(r => r.value != 0)
                .ToDictionary(r => $"0x{r.register:X2}", r => r.value);
    }

    public override byte ReadByte()
    {
        Span<byte> one = stackalloc byte[1];
        Read(one);
        return one[0];
    }

    public override void Read(Span<byte> buffer)
    {
        var inputs = Board.ReadInputs();
        lock (_registers)
            for (int i = 0; i < buffer.Length; i++) buffer[i] = Get(_pointer++, inputs);
    }

    public override void WriteByte(byte value) => Write(new[] { value });

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        lock (_registers)
        {
            if (buffer.Length == 0) return;
            _pointer = buffer[0];
            foreach (var value in buffer[1..])
            {
                _registers[ConnectionSettings.DeviceAddress == 0x20 && _pointer == Gpio ? Olat : _pointer] = value;
                _pointer++;
            }
        }
        if (buffer.Length > 1) Board.WriteState();
    }

    public override void WriteRead(ReadOnlySpan<byte> writeBuffer, Span<byte> readBuffer)
    {
        Write(writeBuffer);
        Read(readBuffer);
    }

    private byte Get(byte register, (byte Inputs, double Temperature) set)
    {
        var (inputs, temperature) = set;
        return (ConnectionSettings.DeviceAddress, register) switch
        {
            (0x20, Gpio) => (byte)((_registers[Olat] & ~_registers[Iodir]) | (inputs & _registers[Iodir])),
            (0x68, TempMsb) => (byte)(sbyte)Math.Floor(temperature),
            (0x68, TempLsb) => (byte)((int)((temperature - Math.Floor(temperature)) * 4) << 6),
            _ => _registers[register]
        };
    }
}
