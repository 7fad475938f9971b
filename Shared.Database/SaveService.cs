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
                // Save errors are logged and the loop continues. The next attempt waits a full
                // interval, so a lasting fault (a full disk) is not retried in a tight loop.
                Console.WriteLine("[SaveService] Error during save operation: " + ex.Message);
                _lastSaveTime = DateTime.Now;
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
                    // An out-of-range value is logged and ignored by SetSaveInterval.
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
            {
                Console.WriteLine($"[SaveService] Interval must be between {_minSaveInterval} and {_maxSaveInterval} minutes.");
                return;
            }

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

            // Create the new token first, then cancel the old one to restart delay
            var oldTokenSource = _intervalChangeTokenSource;
            _intervalChangeTokenSource = new CancellationTokenSource();
            // The cancel below wakes the waiting loop. The loop then links to the new source
            // created above and waits only the remaining time.
            oldTokenSource.Cancel();
            oldTokenSource.Dispose();
        }
    }

    /// <summary>
    /// Writes AppDb first, then HistoryDb. _lastSaveTime moves here only after both succeed; the
    /// loop moves it after a failed timed save, so the next attempt waits a full interval.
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
