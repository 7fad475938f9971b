/*
 * Exercises the FireDamperCentral app's Modbus side. A raw TCP client sends MBAP-framed requests
 * to port 502 and compares each reply PDU byte by byte. The RTU import is checked through the MQTT
 * topics it publishes, while the device's register values and injected reply faults are set by
 * writing the host's RtuRegisters JSON file. MQTT values are gathered by ProgramHost.CollectAsync
 * into dictionaries that are read under a lock.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using Xunit;

namespace Backend.Tests;

/// <summary>
/// Jobs 22 and 23: the Modbus TCP server on port 502 and the Modbus RTU import.
/// </summary>
public class ModbusTests : IAsyncLifetime
{
    private readonly ProgramHost _host = new("FireDamperCentral");

    public Task InitializeAsync() => _host.StartAsync();

    public Task DisposeAsync() => _host.DisposeAsync().AsTask();

    /// <summary>
    /// Builds the MBAP header: the transaction id, a protocol id left at 0, a length of the PDU
    /// plus one for the unit byte, and unit 1. A 5-byte PDU, for example, gives a 12-byte frame
    /// with length 6. It reads the 7-byte reply header, checks that the transaction id is echoed,
    /// and returns the remaining length minus the unit byte as the reply PDU.
    /// </summary>
    private static async Task<byte[]> RequestAsync(NetworkStream stream, ushort transaction, params byte[] pdu)
    {
        var frame = new byte[7 + pdu.Length];
        BinaryPrimitives.WriteUInt16BigEndian(frame, transaction);
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4), (ushort)(pdu.Length + 1));
        frame[6] = 1;
        pdu.CopyTo(frame, 7);
        await stream.WriteAsync(frame);

        var header = new byte[7];
        await stream.ReadExactlyAsync(header);
        Assert.Equal(transaction, BinaryPrimitives.ReadUInt16BigEndian(header));
        var reply = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4)) - 1];
        await stream.ReadExactlyAsync(reply);
        return reply;
    }

    [Fact]
    public async Task Tcp_server_on_502_writes_and_reads_registers_and_refuses_other_functions()
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync("127.0.0.1", 502);
        var stream = tcp.GetStream();

        // Function 6 writes 0x04D2 to register 5, and the reply echoes the request. Function 16
        // writes 7 and 8 to registers 6 and 7, and the reply gives the start and count. Function 3
        // then reads registers 5 to 7 with a byte count of 6. Function 4 reads input register 5 as
        // 0.
        Assert.Equal(new byte[] { 6, 0, 5, 0x04, 0xD2 }, await RequestAsync(stream, 1, 6, 0, 5, 0x04, 0xD2));
        Assert.Equal(new byte[] { 16, 0, 6, 0, 2 }, await RequestAsync(stream, 2, 16, 0, 6, 0, 2, 4, 0, 7, 0, 8));
        Assert.Equal(new byte[] { 3, 6, 0x04, 0xD2, 0, 7, 0, 8 }, await RequestAsync(stream, 3, 3, 0, 5, 0, 3));
        Assert.Equal(new byte[] { 4, 2, 0, 0 }, await RequestAsync(stream, 4, 4, 0, 5, 0, 1));
        // Function 5 is refused with the function code plus 0x80 and exception code 1, illegal
        // function. Reading at address 0xFFFF gives exception code 2, illegal data address.
        Assert.Equal(new byte[] { 0x85, 1 }, await RequestAsync(stream, 5, 5, 0, 0, 0xFF, 0));
        Assert.Equal(new byte[] { 0x83, 2 }, await RequestAsync(stream, 6, 3, 0xFF, 0xFF, 0, 2));
    }

    [Fact]
    public async Task Rtu_replies_with_a_wrong_crc_another_unit_or_cut_short_are_not_taken()
    {
        var client = await _host.ConnectMqttAsync();
        var received = await ProgramHost.CollectAsync(client, "ModbusRtuImport/Device1/Out");
        string Out() { lock (received) return received.GetValueOrDefault("ModbusRtuImport/Device1/Out", ""); }
        // The value at start must read "21.5 ℃".
        await _host.WaitForAsync(() => Out() == "21.5 ℃", "the first value");

        // Each fault runs for three seconds with registers that would produce a new value. Out
        // must stay at 21.5, so faulty replies are dropped rather than published.
        foreach (var fault in new[] { "crc", "unit", "short" })
        {
            File.WriteAllText(_host.RtuRegisters, $"{{\"42\": 107, \"43\": 1999, \"fault\": \"{fault}\"}}");
            await Task.Delay(3000);
            Assert.Equal("21.5 ℃", Out());
        }
        // The same registers without a fault must then give "20.0 ℃".
        File.WriteAllText(_host.RtuRegisters, "{\"42\": 107, \"43\": 1999}");
        await _host.WaitForAsync(() => Out() == "20.0 ℃", "the value of a good reply");
    }

    [Fact]
    public async Task Io_settings_topics_are_logged_by_the_tcp_export()
    {
        var client = await _host.ConnectMqttAsync();
        // This publish is not retained, so only the app's handling of the live message can produce
        // the log line.
        await ProgramHost.PublishAsync(client, "IO/DO1", "true");
        await _host.WaitForAsync(() => _host.Log.Contains("[FunctionFDC] MQTT update received. Setting DO1 to: True."), "the IO/DO1 log line");
    }

    [Fact]
    public async Task Rtu_import_publishes_temperature_and_firmware_and_keeps_them_when_the_device_stops()
    {
        var client = await _host.ConnectMqttAsync();
        var received = await ProgramHost.CollectAsync(client, "ModbusRtuImport/#");
        await _host.WaitForAsync(() =>
        {
            lock (received)
                return received.GetValueOrDefault("ModbusRtuImport/Device1/Out") == "21.5 ℃"
                    && received.GetValueOrDefault("ModbusRtuImport/Device1/Firmware") == "107";
        }, "the RTU values");

        // The changed register 42 must show up as firmware 108, and Out must move to 20.0.
        File.WriteAllText(_host.RtuRegisters, "{\"42\": 108, \"43\": 1999}");
        await _host.WaitForAsync(() =>
        {
            lock (received)
                return received.GetValueOrDefault("ModbusRtuImport/Device1/Out") == "20.0 ℃"
                    && received.GetValueOrDefault("ModbusRtuImport/Device1/Firmware") == "108";
        }, "the new values");

        // After the device stops, a new client must get exactly two retained topics, still holding
        // the last values.
        _host.StopRtuDevice();
        await Task.Delay(2500);
        var again = await ProgramHost.CollectAsync(await _host.ConnectMqttAsync(), "ModbusRtuImport/#");
        await _host.WaitForAsync(() => { lock (again) return again.Count == 2; }, "the retained RTU values");
        lock (again)
        {
            Assert.Equal("20.0 ℃", again["ModbusRtuImport/Device1/Out"]);
            Assert.Equal("108", again["ModbusRtuImport/Device1/Firmware"]);
        }
    }
}
