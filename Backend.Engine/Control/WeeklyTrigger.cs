using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Backend.Engine.Control
{
    public class WeeklyTrigger : IDisposable
    {
        private Timer? _timer;
        private readonly object _lock = new object();
        private List<DayOfWeek> _days = new List<DayOfWeek>();
        private TimeSpan _timeOfDay;
        private int _weeksInterval = 1;
        private DateTime _startWeek;
        private DateTime _lastRun;
        private Action _onTrigger;
        private bool _isRunning = false; // Prevents overlapping executions

        public WeeklyTrigger(Action onTrigger)
        {
            _onTrigger = onTrigger;
        }

        // Publicly track when the next run is scheduled to occur
        public DateTime NextRun { get; private set; }

        /// <summary>
        /// Schedule the trigger
        /// </summary>
        /// <param name="days">Days of week to trigger (e.g., Monday, Wednesday)</param>
        /// <param name="timeOfDay">Time of day to trigger (e.g., TimeSpan.FromHours(14) for 2:00 PM)</param>
        /// <param name="weeksInterval">Trigger every N weeks (1 = every week, 2 = every other week, etc.)</param>
        public void Start(IEnumerable<DayOfWeek> days, TimeSpan timeOfDay, int weeksInterval = 1)
        {
            var dayArray = days as DayOfWeek[] ?? days.ToArray();
            if (weeksInterval < 1 || dayArray.Length == 0)
            {
                Console.WriteLine("Trigger disabled");
                // A schedule already running is stopped, so it does not keep firing
                Stop();
                return;
            }

            lock (_lock)
            {
                _timer?.Dispose();
                _days = dayArray.OrderBy(d => d).ToList();
                _timeOfDay = timeOfDay;
                _weeksInterval = weeksInterval;
                _startWeek = StartOfWeek(DateTime.Now);

                // Sanity check configuration values on startup
                Console.WriteLine($"Days: {_days.Count} Time: {_timeOfDay} Weeks: {_weeksInterval}");

                ScheduleNextRun();
            }
        }

        private void ScheduleNextRun()
        {
            lock (_lock)
            {
                _timer?.Dispose();

                DateTime nextRunTime = CalculateNextRun();
                TimeSpan delay = nextRunTime - DateTime.Now;

                // Fall back if the calculated time is in the past or extremely close to avoid immediate loop
                if (delay < TimeSpan.FromSeconds(5))
                {
                    // Force a minimum delay of 5 seconds if the math produces a past date
                    delay = TimeSpan.FromSeconds(5);
                    Console.WriteLine($"[Trigger] Fallback safety delay used. Calculated: {nextRunTime:yyyy-MM-dd HH:mm:ss}");
                }

                _timer = new Timer(
                    _ => RunJobAndReschedule(),
                    null,
                    delay,
                    Timeout.InfiniteTimeSpan
                );

                NextRun = nextRunTime;
                Console.WriteLine($"[Trigger] Next run scheduled for {NextRun:yyyy-MM-dd HH:mm:ss} with a delay of {delay}");
            }
        }

        private DateTime CalculateNextRun()
        {
            DateTime now = DateTime.Now;
            DateTime bestCandidate = default;

            // The first scheduled day still to come in a week that is a whole number of intervals
            // after the week Start was called in (weeks start on Monday).
            for (int dayOffset = 0; dayOffset < 7 * (_weeksInterval + 1) && bestCandidate == default; dayOffset++)
            {
                DateTime candidate = now.Date.AddDays(dayOffset).Add(_timeOfDay);
                int weeksFromStart = (int)Math.Round((StartOfWeek(candidate) - _startWeek).TotalDays / 7);
                // A timer may fire a little early; the run it made is never scheduled again.
                if (candidate > now && candidate > _lastRun && _days.Contains(candidate.DayOfWeek) && weeksFromStart % _weeksInterval == 0)
                {
                    bestCandidate = candidate;
                }
            }

            if (bestCandidate == default)
            {
                // Fallback: the only scheduled day is today and its time has passed, so use the same day in the next interval
                bestCandidate = now.Date.AddDays(7 * _weeksInterval).Add(_timeOfDay);
            }

            Console.WriteLine($"[Trigger] NextRun calculated: {bestCandidate:yyyy-MM-dd HH:mm:ss}");
            return bestCandidate;
        }

        private static DateTime StartOfWeek(DateTime time) => time.Date.AddDays(-(((int)time.DayOfWeek + 6) % 7));

        private void RunJobAndReschedule()
        {
            lock (_lock)
            {
                if (_isRunning)
                {
                    // Skip if a previous run is still executing
                    return;
                }
                _isRunning = true;
                _lastRun = NextRun;
            }

            try
            {
                _onTrigger?.Invoke();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Trigger] Error: {ex}");
            }
            finally
            {
                lock (_lock)
                {
                    _isRunning = false;
                    // Stopped or disposed while the job ran: no timer is made again
                    if (_timer != null) ScheduleNextRun();
                }
            }
        }

        private void Stop()
        {
            lock (_lock)
            {
                _timer?.Dispose();
                _timer = null;
                Console.WriteLine("[Trigger] Stopped");
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
