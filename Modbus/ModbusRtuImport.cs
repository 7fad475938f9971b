using System;
using System.Threading;
using System.Device.Gpio;
using MQTTnet;
using MQTTnet.Server;
using MQTTnet.Protocol;
using FluentModbus;
using System.IO.Ports;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using System.Runtime.InteropServices;

namespace Modbus
{
    /// <summary>
    /// Polls one holding register for temperature and one for firmware over serial RTU about once a
    /// second, driving the transceiver direction pin around each request, and publishes both as
    /// retained broker messages.
    /// </summary>
    public class ModbusRtuImport: BackgroundService
    {
        private readonly MqttServer _mqttServer;
        private readonly ModbusRtuClient? _modbusClient;

        private float _temperature;
        private int _firmware;

        private readonly GpioController _gpioController;
        private const int TX_ENABLE_PIN = 11;

        public ModbusRtuImport(MqttServer mqttServer)
        {
            // Off Linux the constructor returns early, so the GPIO controller, server reference
            // and client stay null; ExecuteAsync repeats the platform check so they are never
            // touched.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return;

            Console.WriteLine("[ModbusRtuImport] Starting...");

            _gpioController = StandInBoard.Board.CreateGpioController();
            // The pin starts as an output before any read, because the loop drives it high to
            // transmit and low to receive.
            _gpioController.OpenPin(TX_ENABLE_PIN, PinMode.Output);

            _mqttServer = mqttServer ?? throw new ArgumentNullException(nameof(mqttServer));

            _modbusClient = new ModbusRtuClient();
            _modbusClient.BaudRate = 9600;
            _modbusClient.Parity = Parity.None;
            _modbusClient.StopBits = StopBits.One;
            _modbusClient.Connect(Environment.GetEnvironmentVariable("MODBUS_RTU_PORT") ?? "/dev/ttyAMA4");
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return;
            while (!_mqttServer.IsStarted) await Task.Delay(500, stoppingToken);

            // Retained messages löschen via retained statt empty payload da manch server (EMQX) letzteres nicht unterstützt        
            await _mqttServer.InjectApplicationMessage("ModbusRtuImport/Device1/Out", "N/A", MqttQualityOfServiceLevel.AtMostOnce, true);

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    if (_modbusClient != null)
                    {
                        _gpioController.Write(TX_ENABLE_PIN, PinValue.High);
                        // High before the request so the driver is already switched when the frame
                        // goes out.
                        await Task.Delay(20, stoppingToken);

                        var readTask = _modbusClient.ReadHoldingRegistersAsync(1, 43, 1, stoppingToken);
                        // The request is started but not awaited, so the pin can be dropped to low
                        // while the reply is still pending. The 8-byte frame takes 8.3 ms at 9600
                        // baud (10 bits a byte), so the pin drops after 10 ms, once it is out and
                        // before the reply, which comes 3.5 characters (3.6 ms) after it at the
                        // earliest.
                        await Task.Delay(10, stoppingToken);

                        _gpioController.Write(TX_ENABLE_PIN, PinValue.Low);

                        byte[] result = (await readTask).ToArray();
                        // Big-endian register in hundredths, e.g. bytes 0x09 0xC4 give 2500 and
                        // publish as "25.0 ℃".
                        ushort raw = (ushort)(result[0] << 8 | result[1]);
                        _temperature = raw / 100.0f;

                        await _mqttServer.InjectApplicationMessage("ModbusRtuImport/Device1/Out", $"{_temperature:0.0} ℃", MqttQualityOfServiceLevel.AtMostOnce, true);
                        
                        _gpioController.Write(TX_ENABLE_PIN, PinValue.High);
                        await Task.Delay(20, stoppingToken);

                        readTask = _modbusClient.ReadHoldingRegistersAsync(1, 42, 1, stoppingToken);
                        await Task.Delay(10, stoppingToken);

                        _gpioController.Write(TX_ENABLE_PIN, PinValue.Low);

                        result = (await readTask).ToArray();
                        // Raw register value without scaling, published as a plain integer.
                        _firmware = (ushort)(result[0] << 8 | result[1]);

                        await _mqttServer.InjectApplicationMessage("ModbusRtuImport/Device1/Firmware", $"{_firmware}", MqttQualityOfServiceLevel.AtMostOnce, true);
                    }
                }
                catch (Exception)
                {
                }
                // Any failed read or publish is swallowed, so the retained topics keep their last
                // value until a read succeeds. A stop ends the wait without throwing, so the port
                // is closed and the pin released below.
                await Task.Delay(1000, stoppingToken).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            }

            _modbusClient?.Close();
            _gpioController?.Dispose();
            Console.WriteLine("[ModbusRtuImport] Stopped.");
        }
    }
}
