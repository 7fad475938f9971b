// Replacement for the FluentModbus package, which is not served here: the members ModbusTcpExport
// and ModbusRtuImport call, written from those callers. ModbusTcpServer is a real Modbus TCP server
// answering from its own register buffers; ModbusRtuClient is a real RTU master over System.IO.Ports.
using System.Buffers.Binary;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;

namespace FluentModbus;

/// <summary>
/// Carries only a message in this stub, while FluentModbus's ModbusException also exposes the
/// device's exception code as a property, so here the code can only be read from the message text.
/// </summary>
public class ModbusException : Exception
{
    public ModbusException(string message) : base(message) { }
}

internal static class ModbusCrc
{
    /// <summary>CRC-16/MODBUS (polynomial 0xA001 reflected, start 0xFFFF), sent low byte first.</summary>
    public static ushort Compute(ReadOnlySpan<byte> data)
    {
        ushort crc = 0xFFFF;
        foreach (byte b in data)
        {
            crc ^= b;
            for (int i = 0; i < 8; i++)
                crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
        }
        return crc;
    }
}

/// <summary>
/// Modbus TCP server on port 502: function codes 3 and 4 read, 6 and 16 write its holding registers;
/// any other function gets exception 1 (illegal function), an address past the buffer exception 2.
/// </summary>
public class ModbusTcpServer
{
    private readonly ushort[] _holdingRegisters = new ushort[65536];
    /// <summary>
    /// Nothing in this stub writes the input registers, so function 4 always answers zeros, whereas
    /// FluentModbus's server lets the host fill them through its register accessors.
    /// </summary>
    private readonly ushort[] _inputRegisters = new ushort[65536];
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;

    public void Start() => Start(new IPEndPoint(IPAddress.Any, 502));

    public void Start(IPEndPoint endPoint)
    {
        _cts = new CancellationTokenSource();
        _listener = new TcpListener(endPoint);
        _listener.Start();
        _ = AcceptAsync(_listener, _cts.Token);
    }

    public void Stop()
    {
        _cts?.Cancel();
        _listener?.Stop();
    }

    private async Task AcceptAsync(TcpListener listener, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(token); }
            catch (Exception) { return; }
            _ = ServeAsync(client, token);
        }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken token)
    {
        using (client)
        {
            var stream = client.GetStream();
            var header = new byte[7];
            try
            {
                while (!token.IsCancellationRequested)
                {
                    await stream.ReadExactlyAsync(header, token);
                    int length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4));
                    if (length < 2 || length > 254) return;
                    var pdu = new byte[length - 1];
                    await stream.ReadExactlyAsync(pdu, token);

                    byte[] reply = Process(pdu);
                    var frame = new byte[7 + reply.Length];
                    header.AsSpan(0, 4).CopyTo(frame);
                    BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4), (ushort)(reply.Length + 1));
                    frame[6] = header[6];
                    reply.CopyTo(frame, 7);
                    await stream.WriteAsync(frame, token);
                }
            }
            catch (Exception) { }
        }
    }

    /// <summary>Answers one request PDU (function code and data) with its reply PDU.</summary>
    internal byte[] Process(byte[] pdu)
    {
        byte function = pdu[0];
        byte[] Exception(byte code) => new[] { (byte)(function | 0x80), code };
        ushort Word(int offset) => pdu.Length >= offset + 2 ? BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(offset)) : (ushort)0;

        lock (_holdingRegisters)
        {
            switch (function)
            {
                case 3:
                case 4:
                {
                    int start = Word(1), count = Word(3);
                    if (pdu.Length != 5 || count < 1 || count > 125) return Exception(3);
                    if (start + count > 65536) return Exception(2);
                    var registers = function == 3 ? _holdingRegisters : _inputRegisters;
                    var reply = new byte[2 + 2 * count];
                    reply[0] = function;
                    reply[1] = (byte)(2 * count);
                    for (int i = 0; i < count; i++)
                        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(2 + 2 * i), registers[start + i]);
                    return reply;
                }
                case 6:
                    if (pdu.Length != 5) return Exception(3);
                    _holdingRegisters[Word(1)] = Word(3);
                    return pdu;
                case 16:
                {
                    int start = Word(1), count = Word(3);
                    if (pdu.Length < 6 || count < 1 || count > 123 || pdu[5] != 2 * count || pdu.Length != 6 + 2 * count)
                        return Exception(3);
                    if (start + count > 65536) return Exception(2);
                    for (int i = 0; i < count; i++) _holdingRegisters[start + i] = Word(6 + 2 * i);
                    return pdu[..5];
                }
                default:
                    // Coil and discrete-input functions (1, 2, 5 and 15) end here with exception 1
                    // in this stub, whereas FluentModbus's server answers them from its own coil
                    // and discrete-input buffers.
                    return Exception(1);
            }
        }
    }
}

/// <summary>
/// Modbus RTU master: a request framed with its CRC, the reply checked for unit, function, length and
/// CRC, and a timeout when no full reply comes.
/// </summary>
public class ModbusRtuClient
{
    private SerialPort? _port;

    public int BaudRate { get; set; } = 9600;
    public Parity Parity { get; set; } = Parity.Even;
    public StopBits StopBits { get; set; } = StopBits.One;
    public int ReadTimeout { get; set; } = 1000;

    public void Connect(string port)
    {
        _port = new SerialPort(port, BaudRate, Parity, 8, StopBits) { ReadTimeout = ReadTimeout, WriteTimeout = ReadTimeout };
        _port.Open();
    }

    public void Close() => _port?.Close();

    /// <summary>Function code 3; the reply's register bytes, big-endian as sent.</summary>
    public Task<Memory<byte>> ReadHoldingRegistersAsync(int unitIdentifier, int startingAddress, int count, CancellationToken cancellationToken = default)
    {
        var request = new byte[8];
        request[0] = (byte)unitIdentifier;
        request[1] = 3;
        BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(2), (ushort)startingAddress);
        BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(4), (ushort)count);
        BinaryPrimitives.WriteUInt16LittleEndian(request.AsSpan(6), ModbusCrc.Compute(request.AsSpan(0, 6)));

        return Task.Run(() =>
        {
            var port = _port ?? throw new InvalidOperationException("Not connected.");
            port.DiscardInBuffer();
            port.Write(request, 0, request.Length);

            var head = ReadExactly(port, 3);
            bool isException = (head[1] & 0x80) != 0;
            var rest = ReadExactly(port, isException ? 2 : head[2] + 2);
            var reply = head.Concat(rest).ToArray();

            if (ModbusCrc.Compute(reply.AsSpan(0, reply.Length - 2)) != BinaryPrimitives.ReadUInt16LittleEndian(reply.AsSpan(reply.Length - 2)))
                throw new ModbusException("The reply's CRC is wrong.");
            if (reply[0] != unitIdentifier)
                throw new ModbusException($"The reply comes from unit {reply[0]}, not {unitIdentifier}.");
            if (isException)
                throw new ModbusException($"The device answered exception code {reply[2]}.");
            if (reply[1] != 3 || reply[2] != 2 * count)
                throw new ModbusException("The reply does not answer the request.");
            return new Memory<byte>(reply, 3, 2 * count);
        }, cancellationToken);
    }

    /// <summary>Reads n bytes; a reply that stops short ends in the port's TimeoutException.</summary>
    private static byte[] ReadExactly(SerialPort port, int n)
    {
        var buffer = new byte[n];
        for (int read = 0; read < n;) read += port.Read(buffer, read, n - read);
        return buffer;
    }
}
