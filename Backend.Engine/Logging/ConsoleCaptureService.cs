/*
 * Copies console output to MQTT while still printing it. The service swaps Console.Out and
 * Console.Error for writers that pass text through and hand each WriteLine string to AddLog.
 * AddLog keeps the newest lines in a bounded list and publishes the latest line and the whole
 * joined history to two Console/ topics. Dispose puts the original writers back.
 * DateTimeTextWriter is a separate wrapper that puts the local time before written text.
 */
using MQTTnet;
using MQTTnet.AspNetCore;
using MQTTnet.Server;

namespace Backend.Engine.Logging
{
    public class ConsoleCaptureService : IDisposable
    {
        private readonly List<string> _logLines = new();
        private readonly object _lock = new();
        private readonly int _maxLines;
        private readonly MqttServer _mqttServer;
        private readonly TextWriter _originalOut;
        private readonly TextWriter _originalErr;

        public ConsoleCaptureService(MqttServer mqttServer, int maxLines = 2000)
        {
            _mqttServer = mqttServer;
            _maxLines = maxLines;
            _originalOut = Console.Out;
            _originalErr = Console.Error;

            // From here on, WriteLine output from any code in the process goes through this
            // service.
            Console.SetOut(new ConsoleTeeWriter(_originalOut, this));
            Console.SetError(new ConsoleTeeWriter(_originalErr, this));
            Console.WriteLine("Console capture service started.");
            // The publish is started but not awaited, so the constructor returns without waiting
            // on the broker.
            PublishHistoryAsync();
        }

        private void AddLog(string line)
        {
            lock (_lock)
            {
                _logLines.Add(line);
                if (_logLines.Count > _maxLines)
                {
                    _logLines.RemoveAt(0);
                }
            }
            // Both publishes start after the lock is released and are not awaited. Each line
            // therefore sends one message to LastMessage and a full copy of the history to
            // History.
            PublishLastMessageAsync(line);
            PublishHistoryAsync();
        }

        private async Task PublishLastMessageAsync(string message)
        {
            await _mqttServer.InjectApplicationMessage("Console/LastMessage", message);
        }

        private async Task PublishHistoryAsync()
        {
            var historyLines = GetHistory();
            var historyText = string.Join('\n', historyLines);
            await _mqttServer.InjectApplicationMessage("Console/History", historyText);
        }

        private List<string> GetHistory()
        {
            // A copy is returned so joining and publishing can run outside the lock while new
            // lines arrive.
            lock (_lock) { return _logLines.ToList(); }
        }

        public void Dispose()
        {
            // Puts back the writers saved at construction; the captured lines stay in memory.
            Console.SetOut(_originalOut);
            Console.SetError(_originalErr);
        }

        private class ConsoleTeeWriter : TextWriter
        {
            private readonly TextWriter _originalWriter;
            private readonly ConsoleCaptureService _service;

            public ConsoleTeeWriter(TextWriter originalWriter, ConsoleCaptureService service)
            {
                _originalWriter = originalWriter;
                _service = service;
            }

            public override System.Text.Encoding Encoding => System.Text.Encoding.UTF8;

            /// <summary>
            /// Only WriteLine(string) is captured. Write calls and single characters reach the
            /// console but not the history, and a null line is printed but not stored.
            /// </summary>
            public override void WriteLine(string? value)
            {
                _originalWriter.WriteLine(value);
                if (value != null)
                {
                    _service.AddLog(value);
                }
            }

            public override void Write(char value) => _originalWriter.Write(value);
            public override void Write(string? value) => _originalWriter.Write(value);
        }

    }

    // Text writer that prefixes all output with a timestamp.
    public class DateTimeTextWriter : TextWriter
    {
        private readonly TextWriter _originalWriter;

        public DateTimeTextWriter(TextWriter originalWriter)
        {
            _originalWriter = originalWriter ?? throw new ArgumentNullException(nameof(originalWriter));
        }

        public override System.Text.Encoding Encoding => _originalWriter.Encoding;

        public override void WriteLine(string? value)
        {
            _originalWriter.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}: {value}");
        }

        public override void Write(string? value)
        {
            // Every Write call gets its own stamp, so a line built from several Write calls
            // carries several stamps.
            _originalWriter.Write($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}: {value}");
        }

        public override void WriteLine()
        {
            _originalWriter.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}: ");
        }

        // The base Write(char) writes nothing, and Write(char[]) goes through it
        public override void Write(char value) => _originalWriter.Write(value);
    }
}
