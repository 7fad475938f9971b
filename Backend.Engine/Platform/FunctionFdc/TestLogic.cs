/*
 * Runs scheduled damper tests for each zone and tracks their state through retained MQTT topics
 * that are read back from AppDb. CheckSchedule turns each zone's TestSchedule JSON into a
 * WeeklyTrigger. When a trigger fires, StartTest publishes TestStatus "2". RunTest goes ahead only
 * for a zone whose stored TestStatus is "2". It may switch on local outputs DO1/DO2 and count down
 * the alarm delay, then sets TestStatus "3" and polls every enabled damper once a second. It ends
 * with TestStatus "1" or "4". zoneTests is shared by RunTest and TestAborted as the set of zones
 * with a running test, and a TestStatus of "5" aborts it.
 */
using Backend.Engine.Control;
using MQTTnet.Server;
using Shared.Database;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System;


namespace Backend.Engine.Platform.FunctionFdc
{
    public class TestLogic(AppDb appDb, MqttServer mqttServer) : IAsyncDisposable
    {
        private readonly AppDb _db = appDb ?? throw new ArgumentNullException(nameof(appDb));
        private readonly MqttServer _mqttServer = mqttServer ?? throw new ArgumentNullException(nameof(mqttServer));
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// One trigger per zone, rebuilt on every CheckSchedule call; RunTest reads it at the end
        /// of a test to republish the next run time.
        /// </summary>
        private readonly ConcurrentDictionary<string, WeeklyTrigger> _zoneTriggers = new ConcurrentDictionary<string, WeeklyTrigger>();

        // Concurrent: tests of several zones, and requests for the same zone, run at once
        ConcurrentDictionary<string, string> zoneTests = new();

        // tmp Zone Tests List ------ else a damper of 2 zones can be blocked from one zone while testing the other

        public async Task RunTest(string zone)
        {
            Console.WriteLine("Testing zone: " + zone);
            // A zone whose test is already running is ignored here, before any progress is
            // published.
            if (zoneTests.ContainsKey(zone))
            {
                return;
            }

            // Progress is reset to 0 even for requests that then return because the status is not
            // "2".
            UpdateProgress(zone, 0);
            await Task.Delay(50);

            string alarmTestStatus = _db.Get("Zones/" + zone + "/TestStatus");
            // Only the key matters; the stored value "2" is never read back, and
            // ContainsKey/TryRemove work on the zone name alone.
            if (alarmTestStatus.Equals("2"))
            {
                // A second request for the zone that got here first leaves the test to the first
                if (!zoneTests.TryAdd(zone, alarmTestStatus))
                    return;
            }
            else
            {
                // Any status other than "2" returns without touching outputs or zoneTests.
                return;
            }
            
            // These flags record which outputs this run switched on, so ResetLocalOutputs turns
            // off only those and leaves outputs set by something else alone.
            bool resetDo1 = false;
            bool resetDo2 = false;
            
            string modeEnabled = _db.Get("Zones/" + zone + "/Mode");
            // Mode "1" adds the alarm phase (local outputs plus countdown); any other mode goes
            // straight to the damper phase with progress still at 0.
            if (modeEnabled == "1")
            {

                string ioDo1Function = _db.Get("IO/DO1Function");
                string ioDo1Zone = _db.Get("IO/DO1Zone");

                // An output is pulsed only if its function code is "4" or "5" and it is assigned
                // to this very zone.
                if (ioDo1Function.Equals("4") || ioDo1Function.Equals("5")) // Fireplace and General Alarm
                {
                    if (ioDo1Zone.Equals(zone))
                    {
                        // trigger local
                        Console.WriteLine("Triggering local DO1 in zone " + zone + ".");
                        // Retained, so a subscriber that connects later still sees the output as
                        // on until ResetLocalOutputs publishes "false".
                        _mqttServer.InjectApplicationMessage("IO/DO1", "true", MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce, retain: true);
                        resetDo1 = true;
                    }
                }

                string ioDo2Function = _db.Get("IO/DO2Function");
                string ioDo2Zone = _db.Get("IO/DO2Zone");

                if (ioDo2Function.Equals("4") || ioDo2Function.Equals("5")) // Fireplace or General Alarm
                {
                    if (ioDo2Zone.Equals(zone))
                    {
                        // trigger local
                        Console.WriteLine("Triggering local DO2 in zone " + zone + ".");
                        _mqttServer.InjectApplicationMessage("IO/DO2", "true", MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce, retain: true);
                        resetDo2 = true;
                    }
                }

                string alarmDelay = _db.Get("Zones/" + zone + "/AlarmDelay");
                // An unparsable delay leaves delay at 0, so the countdown loop is skipped and no
                // division by zero happens.
                int.TryParse(alarmDelay, out int delay);
                
                // show Alarm
                int elapsed = 0;
                while (elapsed < delay)
                {
                    if (TestAborted(zone))
                    {
                        ResetLocalOutputs(zone, resetDo1, resetDo2);
                        return;
                    }

                    elapsed++;
                    // The alarm phase fills progress 0–50; with delay 10, after the third second
                    // progress is 15 and the text reads "3/10 s".
                    UpdateProgress(zone, ((double)elapsed / delay) * 50);
                    UpdateProgressText(zone, $"{elapsed}/{delay} s");
                    await Task.Delay(1000);
                }

            }

            // stop AHUs
            Console.WriteLine("AHUs stopped for zone " + zone + ". Closing dampers.");

            // Status "3" marks the damper phase; TestAborted keeps polling for "5" during it.
            _mqttServer.InjectApplicationMessage("Zones/" + zone + "/TestStatus", "3", MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce, retain: true);

            // trigger each actuator of this zone
            Dictionary<string, string> allZonesStatus = _db.GetWithPattern("Zones/" + zone + "/+/Status");
            List<string> dampersTestStatus = [];

            // Keys match Zones/<zone>/+/Status, and the third segment is taken as a device serial.
            foreach (var kvp in allZonesStatus)
            {
                string[] splits = kvp.Key.Split('/');
                if (splits.Length == 4)
                {
                    string serial = splits[2];
                    // Each device contributes up to two status topics, DmpA and DmpB, each only
                    // when its enable setting is exactly the string "true". With no enabled
                    // dampers the list is empty, the loop below never runs and the zone passes.
                    if (_db.Get("Devices/"+serial+"/Settings/DmpAEn").Equals("true"))
                    {
                        dampersTestStatus.Add("Devices/" + serial + "/DmpA/TestStatus");
                    }
                    if (_db.Get("Devices/" + serial + "/Settings/DmpBEn").Equals("true"))
                    {
                        dampersTestStatus.Add("Devices/" + serial + "/DmpB/TestStatus");
                    }
                    
                }
            }

            // wait until all dampers are past step 0 (idle) or 4 (failed)
            int dampersCompleted = 0;
            bool damperFailed = false;
            int elapsedStepTime = 0;

            // The loop ends when every damper reports "1", when one reports "4", or when the
            // timeout below marks the test failed.
            while (dampersCompleted < dampersTestStatus.Count && !damperFailed)
            {
                if (TestAborted(zone))
                {
                    ResetLocalOutputs(zone, resetDo1, resetDo2);
                    return;
                }

                // Recounted from zero on each pass because every status is re-read from the DB;
                // values other than "1" and "4" count as still pending.
                dampersCompleted = 0;
                foreach (var damperTestStatus in dampersTestStatus)
                {
                    switch (_db.Get(damperTestStatus))
                    {
                        case "1":
                            // everything fine
                            dampersCompleted++;
                            break;
                        case "4":
                            // damper failed
                            damperFailed = true;
                            break;
                    }
                    if (damperFailed)
                    {
                        // stop the foreach since one actuator failed the test
                        break;
                    }
                }

                // This phase fills progress 50–100 as the larger of the share of dampers done and
                // the share of 300 s gone. With 2 of 4 done after 60 s, that is max(75, 60) = 75.
                var progress = Math.Max(((double)dampersCompleted / dampersTestStatus.Count) * 50 + 50, (((double)elapsedStepTime / 300) * 50) + 50);
                // update test progress (based on how many items has been "seen")
                UpdateProgress(zone, progress);

                UpdateProgressText(zone, $"{dampersCompleted}/{dampersTestStatus.Count} dampers tested. ");


                // timeout the damper actuator when 5 Minutes go by without all items being tested.
                if (elapsedStepTime >= 300)
                {
                    // The check runs before the increment, so the 301st pass (about 300 s) is the
                    // one that fails the test, and a timeout is handled like a damper reporting
                    // "4".
                    damperFailed = true;
                }
                elapsedStepTime += 1;
                await Task.Delay(1000);
            }

            
            if (damperFailed)
            {
                // test failed for zone, set TestStatus to 4
                Console.WriteLine("Test for zone " + zone + " failed!");
                _mqttServer.InjectApplicationMessage("Zones/" + zone + "/TestStatus", "4", MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce, retain: true);
            }
            else
            {
                // test successful for zone, set TestStatus to 1
                Console.WriteLine("Test for zone " + zone + " completed successfully.");
                _mqttServer.InjectApplicationMessage("Zones/" + zone + "/TestStatus", "1", MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce, retain: true);
            }


            // Outputs are released only after the final status is published; the aborted paths
            // above release them on their own.
            ResetLocalOutputs(zone, resetDo1, resetDo2);
            // update NextTest topic with the next date
            if (_zoneTriggers.TryGetValue(zone, out var zoneTrigger))
            {
                // Published as the weekday name followed by dd.MM.yyyy HH:mm, the same format
                // CheckSchedule uses.
                _mqttServer.InjectApplicationMessage("Zones/"+zone+"/NextTest", $"{zoneTrigger.NextRun.DayOfWeek} {zoneTrigger.NextRun:dd.MM.yyyy HH:mm}", MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce, retain: true);
            }

            // Removes the test from the ZoneTest Dictionary
            zoneTests.TryRemove(zone, out _);
        }

        // Also when a test is aborted, so the outputs it triggered do not stay on
        private void ResetLocalOutputs(string zone, bool resetDo1, bool resetDo2)
        {
            // disable local do1
            if (resetDo1)
            {
                // trigger local
                Console.WriteLine("Resetting local DO1 in zone " + zone + ".");
                // Sent retained, so it replaces the retained "true" sent when the test began.
                _mqttServer.InjectApplicationMessage("IO/DO1", "false", MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce, retain: true);
            }
            // disable local do2
            if (resetDo2)
            {
                // trigger local
                Console.WriteLine("Resetting local DO2 in zone " + zone + ".");
                _mqttServer.InjectApplicationMessage("IO/DO2", "false", MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce, retain: true);
            }
        }

        /// <summary>
        /// Progress is rounded to a whole number and not retained, so only clients subscribed at
        /// that moment see it.
        /// </summary>
        private void UpdateProgress(string zone, double progress)
        {
            _mqttServer.InjectApplicationMessage("Zones/" + zone + "/TestProgress", $"{Math.Round(progress)}", MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce, retain: false);
        }
        private void UpdateProgressText(string zone, string progressText)
        {
            _mqttServer.InjectApplicationMessage("Zones/" + zone + "/TestProgressText", progressText, MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce, retain: false);
        }
        /// <summary>
        /// Status "5" means aborted; removing the zone here also frees it so a later "2" can start
        /// a new run.
        /// </summary>
        private bool TestAborted(string zone)
        {
            string alarmTestStatus = _db.Get("Zones/" + zone + "/TestStatus");
            if (alarmTestStatus.Equals("5"))
            {
                // Aborted
                zoneTests.TryRemove(zone, out _);
                return true;
            }
            return false;
        }

        /// <summary>
        /// A JsonElement is read with GetInt32, a boxed int is returned as is, and anything else
        /// gives 0.
        /// </summary>
        private static int GetInt(object? value) => value is JsonElement element ? element.GetInt32() : value as int? ?? default;

        /// <summary>
        /// Each call tears down every existing trigger and rebuilds them all from the stored
        /// schedules, so it can be called again whenever schedules change.
        /// </summary>
        public async Task<bool> CheckSchedule()
        {
            await Task.Delay(100);
            Dictionary<string, string> allAlarmSchedules = _db.GetWithPattern("Zones/+/TestSchedule");

            // Stops all current Triggers
            foreach (var kvp in _zoneTriggers)
            {
                // Disposing before Clear stops the old timers; otherwise a replaced schedule would
                // keep firing next to the new one.
                kvp.Value.Dispose();
            }
            _zoneTriggers.Clear();

            // generates Triggers for future Tests
            foreach (var kvp in allAlarmSchedules)
            {
                string[] splits = kvp.Key.Split('/');
                // A malformed key returns false at once, with the triggers already cleared and the
                // remaining schedules not rebuilt.
                if (splits.Length != 3)
                {
                    // Error handling: (should never be invoked do to the mqtt subscription)
                    return false;
                }
                string zone = splits[1];

                // The value is expected to be a JSON object with "weeks", "days" (an array),
                // "hours" and "minutes".
                var json = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(kvp.Value);
                if (json != null)
                {
                    // break out week, days, hours and minutes
                    json.TryGetValue("weeks", out JsonElement weeksRaw);
                    json.TryGetValue("days", out JsonElement daysRaw);
                    json.TryGetValue("hours", out JsonElement hoursRaw);
                    json.TryGetValue("minutes", out JsonElement minutesRaw);

                    int weeks = GetInt(weeksRaw);
                    int hours = GetInt(hoursRaw);
                    int minutes = GetInt(minutesRaw);

                    // The callback only queues StartTest on the thread pool and does not wait for
                    // it.
                    WeeklyTrigger weeklyTrigger = new(() => _ = Task.Run(() => StartTest(zone)));
                    List<DayOfWeek> daysList = [];
                    foreach (var day in daysRaw.EnumerateArray())
                    {
                        var dayInt = day.GetInt32();
                        // Stored days are shifted by one into DayOfWeek: 0 becomes Monday (1), 5
                        // becomes Saturday (6), and 6 wraps to Sunday (0).
                        int dayIndex = (dayInt + 1) % 7;
                        daysList.Add((DayOfWeek)dayIndex);
                    }
                    // With weeks 0 or no days, the trigger is never started or stored, and
                    // NextTest is cleared to an empty string.
                    if ((weeks == 0) || (daysList.Count == 0))
                    {
                        _mqttServer.InjectApplicationMessage("Zones/" + zone + "/NextTest", "", MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce, retain: true);
                    }
                    else
                    {
                        weeklyTrigger.Start(daysList, new TimeSpan(hours, minutes, 0), weeks);

                        _mqttServer.InjectApplicationMessage("Zones/" + zone + "/NextTest", $"{weeklyTrigger.NextRun.DayOfWeek} {weeklyTrigger.NextRun:dd.MM.yyyy HH:mm}", MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce, retain: true);
                        // Keys are distinct zones from distinct topics, so TryAdd does not meet a
                        // duplicate after the Clear above.
                        _ = _zoneTriggers.TryAdd(zone, weeklyTrigger);

                        Console.WriteLine($"Zone:{zone} Weeks:{weeksRaw} Days:{daysRaw} Hours:{hoursRaw} Minutes:{minutesRaw}");
                    }
                }


            }
            return true;
        }

        /// <summary>
        /// Only publishes the request status "2", retained. The test steps are all in RunTest,
        /// which checks for that value.
        /// </summary>
        private void StartTest(string zone)
        {
            Console.WriteLine("Test triggered for zone " + zone);
            _mqttServer.InjectApplicationMessage("Zones/"+zone+"/TestStatus", "2", MQTTnet.Protocol.MqttQualityOfServiceLevel.AtMostOnce, retain: true);

        }
        public async ValueTask DisposeAsync()
        {
            // Cancels the token source; nothing in this class reads its token.
            await _cts.CancelAsync();
            // The schedules would otherwise keep starting tests
            foreach (var trigger in _zoneTriggers.Values)
                trigger.Dispose();
        }
    }
}
