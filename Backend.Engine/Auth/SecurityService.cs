/*
 * Counts failed authentication attempts per client IP and locks an address out after too many
 * failures inside a sliding time window. Its three limits follow MQTT messages on Users/ topics.
 * Authentication calls IsUserLockedOut first, then UserRegisterFailure or UserRegisterSuccess, and
 * all of this state sits in one concurrent dictionary keyed by the IP string. As a hosted service
 * it waits for the broker, hooks its publish handler and replays retained settings.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Configuration;
using MQTTnet;
using MQTTnet.AspNetCore;
using MQTTnet.Server;
using Shared.Database;
using Shared.Tools;
using Backend.Engine.Mqtt;

namespace Backend.Engine.Auth
{
    public class SecurityService : BackgroundService
    {
        private readonly MqttServer _mqttServer = default!;
        private readonly AppDb _appDb = default!;

        // Create tracking Dictionary: Tracks attempts and lockout status by IP address
        private readonly ConcurrentDictionary<string, AttemptInfo> _ipFailures  = new();

        // Set defaults
        private TimeSpan _userTimeWindow = TimeSpan.FromMinutes(5);
        /// <summary>
        /// These defaults hold until a Users/ message changes them: 5 failures within 5 minutes
        /// lock an IP for 30 minutes.
        /// </summary>
        private int _userMaxAttempts = 5;
        private TimeSpan _userLockoutDuration = TimeSpan.FromMinutes(30);

        public SecurityService() {
            
        }

        public SecurityService(MqttServer mqttServer, AppDb appDb) : this()
        {
            _mqttServer = mqttServer ?? throw new ArgumentNullException(nameof(mqttServer));
            _appDb = appDb;
        }

        /// <summary>
        /// Subscribes only after the broker reports it has started, checking every 500 ms, and
        /// hands retained values published earlier to the handler directly. The last loop only
        /// keeps the task alive; on cancellation Task.Delay throws and the task ends.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {   
            // Wait for MQTT server to start
            while (!_mqttServer.IsStarted)
            {
                await Task.Delay(500, stoppingToken);
            }

            _mqttServer.InterceptingPublishAsync += HandleMqttMessage;       
            // The retained settings were republished before this handler was hooked.
            await MqttHandler.HandRetainedAsync(_appDb, HandleMqttMessage, "Users/+");
            
            while (!stoppingToken.IsCancellationRequested)
            {
                await Task.Delay(10000, stoppingToken);
            }
        }

        /// <summary>
        /// Reading an expired lockout clears it but keeps the entry. The IP then starts from zero
        /// failures, because its timestamps were emptied when the lockout began.
        /// </summary>
        public bool IsUserLockedOut(string ip)
        {
            if (!_ipFailures.TryGetValue(ip, out var info))
            {
                return false;
            }
            
            if (info.LockoutUntil.HasValue && info.LockoutUntil.Value > DateTime.UtcNow)
            {
                return true;
            }

            if (info.LockoutUntil.HasValue)
            {
                info.LockoutUntil = null;
            }

            return false;
        }
        public void UserRegisterFailure(string ip)
        {
            // Concurrent requests from one IP can get the same AttemptInfo from GetOrAdd, so its
            // list is changed only under the list's own lock.
            var info = _ipFailures.GetOrAdd(ip, _ => new AttemptInfo());
            var now = DateTime.UtcNow;

            lock (info.FailTimestamps)
            {
                // Clear Stale attempts
                info.FailTimestamps.RemoveAll(ts => now - ts > _userTimeWindow);
                
                // Insert new failed attempt
                info.FailTimestamps.Add(now);

                // Trigger lockout
                if (info.FailTimestamps.Count >= _userMaxAttempts)
                {
                    // With defaults, failures at 10:00, 10:01, 10:02, 10:03 and 10:04 reach 5 and
                    // lock the IP until 10:34. Failures at 10:00 and 10:06 instead count as one,
                    // because the 10:00 entry is older than the window and is dropped first.
                    info.LockoutUntil = now + _userLockoutDuration;
                    info.FailTimestamps.Clear();

                    Console.WriteLine($"[SECURITY] IP {ip} locked out until {info.LockoutUntil}");
                }
            }            
        }
        
        public void UserRegisterSuccess(string ip)
        {
            // Drops the whole entry, both the failure history and any lockout.
            _ipFailures.TryRemove(ip, out _);
        }

        private Task HandleMqttMessage(InterceptingPublishEventArgs eventArgs)
        {   
            var topic = eventArgs.ApplicationMessage.Topic;
            
            var payload = eventArgs.ApplicationMessage.Payload.ByteToString();
            
            switch (topic)
            {
                // TimeSpan.TryParse reads "00:30:00" as 30 minutes, but a bare "30" as 30 days. A
                // new value applies to later calls; a lockout already set keeps its end time.
                case "Users/LockoutTimer":
                    // A value that does not parse leaves the setting as it was
                    if (TimeSpan.TryParse(payload, out var lockoutDuration))
                        _userLockoutDuration = lockoutDuration;
                    break;

                case "Users/TimeWindow":
                    if (TimeSpan.TryParse(payload, out var timeWindow))
                        _userTimeWindow = timeWindow;
                    break;
                
                case "Users/LoginAttempts":
                    // The new count applies from the next failure on; the stored timestamps are
                    // kept.
                    if (int.TryParse(payload, out var maxAttempts))
                        _userMaxAttempts = maxAttempts;
                    break;
                default:
                    break;
            }

             return Task.CompletedTask;
        }

        // --- Private Classes ---
        private class AttemptInfo
        {
            public DateTime? LockoutUntil { get; set; }

            public List<DateTime> FailTimestamps  { get; } = new();
        }


    }

}
