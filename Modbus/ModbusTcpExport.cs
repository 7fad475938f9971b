/*
 * Runs a Modbus TCP server on Linux and listens to the MQTT traffic passing through the in-process
 * broker. The constructor starts the Modbus server right away. ExecuteAsync waits for the broker,
 * resets the retained output topic, hooks HandleMqttMessage onto every intercepted publish, then
 * idles in one-second steps until the host stops it. On stop it unhooks the handler and stops the
 * Modbus server.
 */
using System;
using System.Threading;
using MQTTnet;
using Shared.Tools;
using MQTTnet.Server;
using MQTTnet.Protocol;
using FluentModbus;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using System.Runtime.InteropServices;

namespace Modbus
{
    public class ModbusTcpExport: BackgroundService
    {
        private readonly MqttServer _mqttServer;
        /// <summary>
        /// Stays null off Linux, so the loop checks it and the shutdown Stop call uses the
        /// null-conditional.
        /// </summary>
        private readonly ModbusTcpServer? _modbusTcpServer;

        /// <summary>
        /// Off Linux it returns before assigning anything, so _mqttServer stays null and
        /// ExecuteAsync must keep the same platform check before it first touches the broker. On
        /// Linux the Modbus server starts here, when the service is built, not when ExecuteAsync
        /// runs.
        /// </summary>
        public ModbusTcpExport(MqttServer mqttServer)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return;

            Console.WriteLine("[ModbusTcpExport] Starting...");

            _mqttServer = mqttServer ?? throw new ArgumentNullException(nameof(mqttServer));

            _modbusTcpServer = new ModbusTcpServer();
            _modbusTcpServer.Start();
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // The broker wait below has no SuppressThrowing, so a stop during that wait ends the
            // method with a cancellation and skips the cleanup at the end.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) return;
            while (!_mqttServer.IsStarted) await Task.Delay(500, stoppingToken);

            // Retained messages löschen via retained statt empty payload da manch server (EMQX) letzteres nicht unterstützt        
            await _mqttServer.InjectApplicationMessage("Modbus/Device1/Out", "N/A", MqttQualityOfServiceLevel.AtMostOnce, true);

            // Attached only after the broker is up and the retained value is reset; from here on
            // it sees every publish through the broker, whichever client sent it.
            _mqttServer.InterceptingPublishAsync += HandleMqttMessage;

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    if (_modbusTcpServer != null)
                    {
                    }
                }
                catch (Exception)
                {
                }
                // A stop ends the wait without throwing, so the loop ends and the server is stopped.
                await Task.Delay(1000, stoppingToken).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            }

            // Detached before the Modbus server stops, so no further messages reach this instance
            // once it has shut down.
            _mqttServer.InterceptingPublishAsync -= HandleMqttMessage;
            _modbusTcpServer?.Stop();
            Console.WriteLine("[ModbusTcpExport] Stopped.");
        }

        /// <summary>
        /// For each listed topic, parses the payload as a boolean and only logs the value. An empty
        /// payload becomes an empty string, which fails to parse, so nothing is logged.
        /// bool.TryParse accepts "true" or "false" in any letter case, so "TRUE" logs True while
        /// "1" or "on" is ignored. Unlisted topics fall through the switch, and the event args are
        /// left unchanged.
        /// </summary>
        private Task HandleMqttMessage(InterceptingPublishEventArgs eventArgs)
        {
            var topic = eventArgs.ApplicationMessage.Topic;
            var payload = eventArgs.ApplicationMessage.Payload;
            string? receivedPayload = payload.IsEmpty ? string.Empty : Conversion.ByteToString(payload);

             switch (topic)
             {
                case "IO/PolarityDI1":
                    if (bool.TryParse(receivedPayload, out var polarityDI1))
                    {
                        Console.WriteLine($"[FunctionFDC] MQTT update received. New polarity for DI1: {polarityDI1}.");
                    }
                    break;
                case "IO/PolarityDI2":
                    if (bool.TryParse(receivedPayload, out var polarityDI2))
                    {
                        Console.WriteLine($"[FunctionFDC] MQTT update received. New polarity for DI2: {polarityDI2}.");
                    }
                    break;
                
                case "IO/PolarityDO1":
                    if (bool.TryParse(receivedPayload, out var polarityDO1))
                    {
                        Console.WriteLine($"[FunctionFDC] MQTT update received. New polarity for DO1: {polarityDO1}.");
                    }
                    break;
                case "IO/PolarityDO2":
                    if (bool.TryParse(receivedPayload, out var polarityDO2))
                    {
                        Console.WriteLine($"[FunctionFDC] MQTT update received. New polarity for DO2: {polarityDO2}.");
                    }
                    break;

                case "IO/DO1":
                    if (bool.TryParse(receivedPayload, out var outputStatusDO1))
                    {
                        Console.WriteLine($"[FunctionFDC] MQTT update received. Setting DO1 to: {outputStatusDO1}.");
                    }
                    break;
                case "IO/DO2":
                    if (bool.TryParse(receivedPayload, out var outputStatusDO2))
                    {
                        Console.WriteLine($"[FunctionFDC] MQTT update received. Setting DO2 to: {outputStatusDO2}.");
                    }
                    break;

                case "IO/BiasTerm":
                    if (bool.TryParse(receivedPayload, out var biasterminator))
                    {
                        Console.WriteLine($"[FunctionFDC] MQTT update received. Setting Bias terminator to: {biasterminator}.");
                    }
                    break;
                case "IO/EndTerm":
                    if (bool.TryParse(receivedPayload, out var endterminator))
                    {
                        Console.WriteLine($"[FunctionFDC] MQTT update received. Setting end terminator to: {endterminator}.");
                    }
                    break;

                case "Display/Power":
                    if (bool.TryParse(receivedPayload, out var displayPower))
                    {
                        Console.WriteLine($"[FunctionFDC] MQTT update received. Turning display {(displayPower ? "on" : "off")}.");
                    }
                    break;

                case "Bluetooth/Enabled":
                    if (bool.TryParse(receivedPayload, out var bluetoothEnabled))
                    {
                        Console.WriteLine($"[FunctionFDC] MQTT update received. Turning Bluetooth {(bluetoothEnabled ? "on" : "off")}.");
                    }
                    break;

                case "WiFi/Enabled":
                    if (bool.TryParse(receivedPayload, out var wiFiEnabled))
                    {
                        Console.WriteLine($"[FunctionFDC] MQTT update received. Turning WiFi {(wiFiEnabled ? "on" : "off")}.");
                    }
                    break;
            }
            
            // All work here is synchronous, so a completed task is returned and the publish path
            // has nothing to wait on.
            return Task.CompletedTask;
        }
    }
}
