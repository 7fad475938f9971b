/*
 * Writes AppDb and HistoryDb to file on a timer, and also saves or changes the timer period when
 * matching messages are published to the MQTT server. ExecuteAsync subscribes to the server's
 * intercepting-publish event, then loops: it sleeps for the interval minus the time since the last
 * save, then saves. The sleep is linked to both the stop token and a replaceable change token
 * source. SetSaveInterval swaps in a new source and cancels the old one, so the sleeping loop
 * wakes and recomputes its delay. SaveApp runs from the loop, the MQTT handler and
 * SetSaveInterval. StopAsync unsubscribes and cancels the change source before the base stop.
 */
using Microsoft.Extensions.Hosting;
using MQTTnet.Server;
using Shared.Tools;
using Shared.Database;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Backend.Engine.Database
{
    public class SaveService : BackgroundService
    {
        private readonly AppDb _appDb;
        private readonly HistoryDb _historyDb;
        private readonly MqttServer _mqttServer;
        private int _saveIntervalMinutes;
        private readonly int _minSaveInterval;
        private readonly int _maxSaveInterval;
        private DateTime _lastSaveTime;

        private readonly object _intervalLock = new object();
        private CancellationTokenSource _intervalChangeTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Cleared only after the first delay runs to completion, so SetSaveInterval drops every
        /// interval request received before the first timed save.
        /// </summary>
        private bool _isStartingUp = true; // Prevent premature triggers

        public SaveService(AppDb appDb, HistoryDb historyDb, MqttServer mqttServer, int minInterval = 1, int maxInterval = 1440, int defaultInterval = 60)
        {
            _appDb = appDb ?? throw new ArgumentNullException(nameof(appDb));
            _historyDb = historyDb ?? throw new ArgumentNullException(nameof(historyDb));
            _mqttServer = mqttServer ?? throw new ArgumentNullException(nameof(mqttServer));

            _minSaveInterval = minInterval;
            _maxSaveInterval = maxInterval;
            // Out-of-range defaults are pulled into range, e.g. defaultInterval 2000 with a
            // maximum of 1440 gives 1440.
            _saveIntervalMinutes = Math.Clamp(defaultInterval, _minSaveInterval, _maxSaveInterval);
            _lastSaveTime = DateTime.Now;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Subscribe to the MQTT Publish Event
            _mqttServer.InterceptingPublishAsync += HandleMqttMessage;

            Console.WriteLine("[SaveService] started.");

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Track elapsed time and calculate delay
                    using (CancellationTokenSource linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, _intervalChangeTokenSource.Token))
                    {
                        var elapsedMinutes = (DateTime.Now - _lastSaveTime).TotalMinutes;
                        // Counts from the last save rather than from now, e.g. a 60-minute
                        // interval with the last save 45.5 minutes ago waits 14.5 minutes, and an
                        // overdue save waits 0.
                        var remainingTime = Math.Max(0, _saveIntervalMinutes - elapsedMinutes);

                        // Either token cancels this delay with a TaskCanceledException, which
                        // skips the save below.
                        await Task.Delay(TimeSpan.FromMinutes(remainingTime), linkedTokenSource.Token);
                    }

                    _isStartingUp = false; // Allow SetSaveInterval to process future updates

                    // Perform the save operation
                    SaveApp();
                }
                catch (TaskCanceledException)
                {
                    // Separates shutdown from an interval change; an interval change just loops
                    // again and recomputes the delay with the new interval.
                    if (stoppingToken.IsCancellationRequested)
                    {
                        Console.WriteLine("[SaveService] Stopping...");
                        break;
                    }

                    // If _intervalChangeTokenSource is triggered, restart the timer logic
                    if (!_isStartingUp)
                    {
                        Console.WriteLine("[SaveService] Interval change detected. Restarting timer...");
                    }
                }
                catch (ObjectDisposedException)
                {
                    // StopAsync disposed the change source before the stop token was cancelled.
                    break;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[SaveService] Error during save operation: " + ex.Message);
                    // Treats the failed attempt as a save, so the next try comes a full interval
                    // later instead of immediately.
                    _lastSaveTime = DateTime.Now;
                }
            }
        }

        // Handle incoming MQTT messages
        private Task HandleMqttMessage(InterceptingPublishEventArgs eventArgs)
        {
            // Check if the topic starts with the required prefix
            if (!eventArgs.ApplicationMessage.Topic.StartsWith('A')) return Task.CompletedTask;

            var topic = eventArgs.ApplicationMessage.Topic;
            var payload = eventArgs.ApplicationMessage.Payload;
            // An empty payload becomes an empty string, which fails the int parse below.
            var payloadString = payload.IsEmpty ? string.Empty : Conversion.ByteToString(payload);

            switch (topic)
            {
                case "App/SaveInterval":
                    // A number that parses but is out of range makes SetSaveInterval throw
                    // ArgumentOutOfRangeException out of this handler.
                    if (int.TryParse(payloadString, out int newInterval))
                    {
                        Console.WriteLine($"[SaveService] MQTT update received. New interval: {newInterval} minutes.");
                        SetSaveInterval(newInterval);
                    }
                    else
                    {
                        Console.WriteLine($"[SaveService] Invalid MQTT payload for SaveInterval: {payloadString}");
                    }
                    break;
                case "App/Save":
                    SaveApp();
                    break;
            }

            return Task.CompletedTask;
        }

        // Adjust save interval and recalculate time to the next save
        private void SetSaveInterval(int newInterval)
        {
            // Returns without logging, even for a valid value.
            if (_isStartingUp) return; // Ignore interval changes during startup

            lock (_intervalLock)
            {
                if (newInterval < _minSaveInterval || newInterval > _maxSaveInterval)
                    throw new ArgumentOutOfRangeException(nameof(newInterval), $"[SaveService] Interval must be between {_minSaveInterval} and {_maxSaveInterval} minutes.");

                _saveIntervalMinutes = newInterval;

                // Check if the elapsed time exceeds the new interval immediately
                var elapsedMinutes = (DateTime.Now - _lastSaveTime).TotalMinutes;

                // For example, lowering the interval from 60 to 10 after 25 minutes saves now, and
                // the woken loop then waits about 10 minutes from this save.
                if (elapsedMinutes >= _saveIntervalMinutes)
                {
                    Console.WriteLine($"[SaveService] Elapsed time ({elapsedMinutes:0.0} minutes) exceeds new interval. Triggering save now.");
                    SaveApp(); // Trigger save immediately
                }
                else
                {
                    // Recalculate time left until next save
                    var remainingMinutes = _saveIntervalMinutes - elapsedMinutes;
                    Console.WriteLine($"[SaveService] Timer adjusted. Next save in {remainingMinutes:0.0} minutes.");
                }

                // Replace, then cancel the old token to trigger timer reset, so the woken loop
                // links to the new source and never reads the disposed one
                var oldTokenSource = _intervalChangeTokenSource;
                _intervalChangeTokenSource = new CancellationTokenSource();
                oldTokenSource.Cancel();
                oldTokenSource.Dispose();
            }
        }


        public void SaveApp()
        {
            DateTime saveStart = DateTime.Now;
            Console.WriteLine("[SaveService] Saving app...");

            // AppDb is written first. If it throws, HistoryDb is not written and _lastSaveTime
            // keeps its old value.
            _appDb.SaveChangesToFile();
            _historyDb.SaveChangesToFile();

            DateTime saveEnd = DateTime.Now;
            Console.WriteLine($"[SaveService] App saved in {(saveEnd - saveStart).TotalSeconds:0.0} seconds.");

            // Uses the end time, so the next interval counts from when the save finished.
            _lastSaveTime = saveEnd;
        }

        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            // Unsubscribe from the publish event
            _mqttServer.InterceptingPublishAsync -= HandleMqttMessage;

            // Cancelling wakes the loop. If the loop then links to this disposed source, it leaves
            // through its ObjectDisposedException handler.
            await _intervalChangeTokenSource.CancelAsync();
            _intervalChangeTokenSource.Dispose();

            // The base stop cancels the stopping token and waits for ExecuteAsync to return.
            await base.StopAsync(cancellationToken);
            Console.WriteLine("[SaveService] Stopped.");
        }
    }
}
