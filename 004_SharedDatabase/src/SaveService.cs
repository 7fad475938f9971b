using Shared.Tools;
using Microsoft.Extensions.Hosting;
using MQTTnet.Server;

namespace Shared.Database;

/// <summary>
/// Hosted service that writes AppDb and HistoryDb to disk every _saveIntervalMinutes, when an
/// "App/Save" broker message arrives, and once more on shutdown.
/// </summary>
public class SaveService : BackgroundService
{
    private readonly AppDb _appDb;
    private readonly HistoryDb _historyDb;
    private readonly MqttServer _mqttServer;
    private int _saveIntervalMinutes;
    private readonly int _minSaveInterval;
    private readonly int _maxSaveInterval;
    private DateTime _lastSaveTime;
    /// <summary>
    /// Serialises interval changes so the cancellation source is cancelled and replaced by one
    /// caller at a time.
    /// </summary>
    private readonly object _intervalLock = new();

    // Used to restart delay when interval changes
    private CancellationTokenSource _intervalChangeTokenSource = new();

    // Flag for startup
    private bool _isStartingUp = true;

    public SaveService(AppDb appDb, HistoryDb historyDb, MqttServer mqttServer,
                       int minInterval = 1, int maxInterval = 1440, int defaultInterval = 60)
    {
        _appDb = appDb ?? throw new ArgumentNullException(nameof(appDb));
        _historyDb = historyDb ?? throw new ArgumentNullException(nameof(historyDb));
        _mqttServer = mqttServer ?? throw new ArgumentNullException(nameof(mqttServer));

        _minSaveInterval = minInterval;
        _maxSaveInterval = maxInterval;
        // An out-of-range default is clamped. For example, 5000 with bounds 1 to 1440 becomes
        // 1440.
        _saveIntervalMinutes = Math.Clamp(defaultInterval, _minSaveInterval, _maxSaveInterval);

        // The timer counts from construction, so the first timed save comes one full interval
        // after start.
        _lastSaveTime = DateTime.Now;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Subscribed only once the loop runs. StopAsync removes the handler again.
        _mqttServer.InterceptingPublishAsync += HandleMqttMessage;
        Console.WriteLine($"[SaveService] started.");
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // This local token is triggered by either the service stop request
                // or a manual interval change.
                CancellationTokenSource? localCts;
                try
                {
                    // Rebuilt on every pass, because SetSaveInterval replaces the change source
                    // after each cancel. Either a stop or an interval change ends the wait.
                    localCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, _intervalChangeTokenSource.Token);
                }
                catch (ObjectDisposedException)
                {
                    // The change source was already disposed during StopAsync, so this is treated
                    // as shutdown.
                    break;
                }

                using (localCts)
                {
                    var elapsed = (DateTime.Now - _lastSaveTime).TotalMinutes;
                    // Waits only the rest of the interval, so a manual save or an interval change
                    // does not push the next save a full interval out. For example, with an
                    // interval of 60 and 45 minutes since the last save, it waits 15.
                    await Task.Delay(TimeSpan.FromMinutes(Math.Max(0, _saveIntervalMinutes - elapsed)), localCts.Token);
                }

                // mark startup complete
                _isStartingUp = false;

                // Reached only when the delay ran out. A cancelled delay jumps to the catch blocks
                // instead.
                SaveApp();
            }
            catch (TaskCanceledException)
            {
                // A cancelled Task.Delay surfaces here. The stop token tells shutdown apart from
                // an interval change.
                if (stoppingToken.IsCancellationRequested)
                {
                    Console.WriteLine("[SaveService] Stopping...");
                    break;
                }

                // If we get here, the delay was canceled due to an interval change.
                // Don't save yet, just loop around to restart the delay timer.
                if (!_isStartingUp)
                {
                    Console.WriteLine("[SaveService] Interval change detected. Restarting timer...");
                }
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Save errors are logged and the loop continues. _lastSaveTime is not updated, so
                // the next wait is zero and the save is attempted again at once.
                Console.WriteLine("[SaveService] Error during save operation: " + ex.Message);
            }
        }
    }


    private Task HandleMqttMessage(InterceptingPublishEventArgs eventArgs)
    {
        // First-character filter so that only topics starting with 'A' reach the switch.
        if (!eventArgs.ApplicationMessage.Topic.StartsWith('A')) return Task.CompletedTask;

        // Use .Payload directly as it's already a ReadOnlySequence<byte>
        string topic = eventArgs.ApplicationMessage.Topic;
        var buffer = eventArgs.ApplicationMessage.Payload;
        // An empty payload becomes an empty string, which then fails the interval parse below.
        string payload = buffer.IsEmpty ? string.Empty : Conversion.ByteToString(buffer);

        switch (topic)
        {
            case "App/SaveInterval":
                if (int.TryParse(payload, out int newInterval))
                {
                    Console.WriteLine($"[SaveService] MQTT update received. New interval: {newInterval} minutes.");
                    // An out-of-range value throws from SetSaveInterval back into the broker's
                    // publish handling.
                    SetSaveInterval(newInterval);
                }
                else
                    Console.WriteLine($"[SaveService] Invalid MQTT payload for SaveInterval: {payload}");
                break;

            case "App/Save":
                // Runs synchronously on the broker's publish path. This can overlap with a timed
                // save from the loop.
                SaveApp();
                break;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Updates the save interval safely and cancels the current delay to trigger a restart.
    /// </summary>
    private void SetSaveInterval(int newInterval)
    {
        // Interval changes republished while the app starts are ignored without a message; once the
        // retained topics are back (AppDb.AppStarted), a change applies.
        if (_isStartingUp && !_appDb.AppStarted) return;
        lock (_intervalLock)
        {
            // Both bounds are inclusive. The stored interval is left unchanged when the value is
            // rejected.
            if (newInterval < _minSaveInterval || newInterval > _maxSaveInterval)
                throw new ArgumentOutOfRangeException(nameof(newInterval),
                    $"[SaveService] Interval must be between {_minSaveInterval} and {_maxSaveInterval} minutes.");

            _saveIntervalMinutes = newInterval;
            var elapsed = (DateTime.Now - _lastSaveTime).TotalMinutes;

            if (elapsed >= _saveIntervalMinutes)
            {
                // elapsed time already exceeds the new interval
                Console.WriteLine($"[SaveService] Elapsed time ({elapsed:0.0} minutes) exceeds new interval. Triggering save now.");
                // Saves while holding _intervalLock, so a second interval change waits until this
                // save finishes.
                SaveApp();
            }
            else
            {
                // elapsed < new interval: wait remaining time
                var remaining = _saveIntervalMinutes - elapsed;
                Console.WriteLine($"[SaveService] Timer adjusted. Next save in {remaining:0.0} minutes.");
            }

            // Cancel old token and create new one to restart delay
            _intervalChangeTokenSource.Cancel();
            // The cancel above wakes the waiting loop. The loop then links to the new source
            // created next and waits only the remaining time.
            _intervalChangeTokenSource.Dispose();
            _intervalChangeTokenSource = new CancellationTokenSource();
        }
    }

    /// <summary>
    /// Writes AppDb first, then HistoryDb. _lastSaveTime moves only after both succeed, so a
    /// failure leaves a save still due.
    /// </summary>
    public void SaveApp()
    {
        DateTime start = DateTime.Now;
        Console.WriteLine("[SaveService] Saving app...");

        _appDb.SaveChangesToFile();
        _historyDb.SaveChangesToFile();

        DateTime end = DateTime.Now;
        double duration = (end - start).TotalSeconds;
        Console.WriteLine($"[SaveService] App saved in {duration:0.0} seconds.");
        _lastSaveTime = end;
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // Unhook from broker publish events
        _mqttServer.InterceptingPublishAsync -= HandleMqttMessage;

        try
        {
            Console.WriteLine("[SaveService] Performing final save before shutdown...");
            // The final save runs before base.StopAsync, while the loop may still be waiting in
            // its delay.
            SaveApp();
        }
        catch (Exception ex)
        {
            Console.WriteLine("[SaveService] Error during final save: " + ex.Message);
        }

        try
        {
            // Safely stop delay if running
            await _intervalChangeTokenSource.CancelAsync();
            // After disposal, the loop's next attempt to link tokens gets ObjectDisposedException
            // and exits.
            _intervalChangeTokenSource.Dispose();
        }
        catch (ObjectDisposedException) { }

        // Cancels stoppingToken and waits for ExecuteAsync to return.
        await base.StopAsync(cancellationToken);
        Console.WriteLine("[SaveService] Stopped.");
    }
}
