/*
 * Runs as a hosted background service that, once the MQTT server and the application database
 * report ready and the "App/BACnetEnabled" setting reads "true", builds a simulated BACnet device
 * and keeps its values moving. InitDeviceObjects fills the static device with analog inputs and a
 * set of sample objects, then the device is handed to BacnetActivity. Every 500 ms the loop writes
 * sine-wave values into the analog inputs under a lock on the device and publishes each value with
 * its unit to the MQTT server. The device, the named input and the input list are static, so all
 * instances of this class share them.
 */
using BaCSharp;
using BacnetDriver.Lib;
using Microsoft.Extensions.Hosting;
using MQTTnet;
using MQTTnet.Server;
using Shared.Database;
using System.Globalization;
using System.Security.Cryptography;


namespace BacnetDriver
{
    public class BacnetExport : BackgroundService
    {
        readonly MqttServer mqtt;
        /// <summary>
        /// Shared with BacnetActivity once started; the tick loop locks on it while it changes
        /// present values.
        /// </summary>
        static DeviceObject device;
        /// <summary>
        /// The single named input, created at instance NumberOfPoints (100) after the generated
        /// inputs 0 to 99.
        /// </summary>
        static AnalogInput<double> ana0;
        static TrendLog trend0;

        AppDb db;

        // Number of points to create
        const int NumberOfPoints = 100;


        /// <summary>
        /// Its token is linked into each tick's delay, so cancelling it cuts the current wait short
        /// and starts the next tick at once.
        /// </summary>
        private readonly CancellationTokenSource _intervalChangeTokenSource = new CancellationTokenSource();

        public BacnetExport(MqttServer mqttServer, AppDb appDb)
        {
            Console.WriteLine("[BacnetExport] Starting...");

            db = appDb ?? throw new ArgumentNullException(nameof(appDb));
            mqtt = mqttServer ?? throw new ArgumentNullException(nameof(mqttServer));
        }

        /// <summary>
        /// Nothing is set up until both dependencies are ready; a stop request during this wait
        /// ends the method through the cancelled delay.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Wait until both the MQTT server and the application database are ready
            while (!mqtt.IsStarted || !db.AppStarted)
            {
                await Task.Delay(500, stoppingToken);
            }

            mqtt.InterceptingPublishAsync += HandleMqttMessage;


            // The comparison is ordinal and case-sensitive, so only the exact text "true" enables
            // the device; any other value leaves the method returning with no device.
            if (db.Get("App/BACnetEnabled").Equals("true"))
            {
                // The objects must exist before Cli2Native and StartActivity receive the device,
                // so this order is kept.
                InitDeviceObjects();
                device.Cli2Native();

                BacnetActivity.StartActivity(device);

                Console.WriteLine("[BacnetExport] started.");

                int sinusValue = 0;
                while (!stoppingToken.IsCancellationRequested)
                {
                    try
                    {
                        // Create a CancellationTokenSource that will cancel the task if either
                        // the app stopping is requested or the interval changes
                        using (var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(
                            stoppingToken, _intervalChangeTokenSource.Token))
                        {
                            // Wait for the cancellation and continue if it is not a global cancellation 
                            // it will repeat the loop without any delay     
                            await Task.Delay(TimeSpan.FromMilliseconds(500), linkedTokenSource.Token);
                        }

                        // Generate script output
                        lock (device)
                        {
                            // Calcullate a sinus curve. (bacnet AI)
                            ana0.internal_PROP_PRESENT_VALUE = 100d * Math.Sin(0.001 * sinusValue++);
                            // The payload is the value with one decimal in the current culture, a
                            // space and the unit name.
                            mqtt.InjectApplicationMessage("Bacnet/TestValue/Out", $"{ana0.internal_PROP_PRESENT_VALUE:0.0} {ana0.m_PROP_UNITS.GetUnit<BacnetUnits>()}");

                            // Update analog inputs with new sinusoidal values
                            foreach (var ai in analogInputs)
                            {
                                // Each input is shifted along the curve by its instance number, so
                                // values lie between -100 and 100. For example, with the counter
                                // at 1000, instance 0 gives 100·sin(1.0) ≈ 84.1.
                                ai.internal_PROP_PRESENT_VALUE = 100d * Math.Sin(0.001 * (sinusValue + ai.m_PROP_OBJECT_IDENTIFIER.instance));
                                // The topic is the object name, a space and the instance number,
                                // such as "Bacnet/AI_xxxxxxxx 7".
                                mqtt.InjectApplicationMessage($"Bacnet/{ai.m_PROP_OBJECT_NAME} {ai.m_PROP_OBJECT_IDENTIFIER.instance}", $"{ai.internal_PROP_PRESENT_VALUE:0.0} {ai.m_PROP_UNITS.GetUnit<BacnetUnits>()}");
                            }

                            sinusValue += 1;
                        }
                    }
                    catch (TaskCanceledException)
                    {
                        if (stoppingToken.IsCancellationRequested)
                        {
                            Console.WriteLine("[BacnetExport] Stopping...");
                            break;
                        }

                        // The linked token fired but the app is not stopping, so the next
                        // iteration runs right away without logging.
                        continue;
                    }
                    catch (Exception ex)
                    {
                        // Once the MQTT server has stopped, further injections would fail again on
                        // every tick, so the loop ends; any other error is logged and the loop
                        // keeps going.
                        if (ex.Message.Contains("The MQTT server is not started."))
                            break;

                        Console.WriteLine("[BacnetExport] Error: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Subscribed to the publish interception after startup; it returns a completed task and
        /// leaves the event arguments as they are.
        /// </summary>
        private Task HandleMqttMessage(InterceptingPublishEventArgs eventArgs)
        {
            return Task.CompletedTask;
        }

        // Static list to store references of the analog inputs
        static List<AnalogInput<double>> analogInputs = new List<AnalogInput<double>>();


        /// <summary>
        /// The instance number given to the device object created in InitDeviceObjects.
        /// </summary>
        static uint deviceId = 1234;

        /// <summary>
        /// Builds the whole object tree in one pass; the static input list is not cleared first, so
        /// each further call would append another 100 inputs.
        /// </summary>
        void InitDeviceObjects()
        {
            // Create a Device object
            device = new DeviceObject(deviceId, "Device test", "A test Device", true);

            // Instances 0 to 99; names and descriptions are random, so they differ from run to
            // run.
            for (int i = 0; i < NumberOfPoints; i++)
            {
                string randomName = GenerateRandomString(8); // Random string for object name
                string randomDescription = GenerateRandomString(16); // Random string for description
                var ai = new AnalogInput<double>(i, $"AI_{randomName}", $"Sensor {randomDescription}", 0.0, BacnetUnitsId.UNITS_DEGREES_CELSIUS)
                {
                    m_PROP_HIGH_LIMIT = 200,
                    m_PROP_LOW_LIMIT = -200,
                    m_PROP_DEADBAND = 5
                };


                ai.Enable_Reporting(true);

                // Add the analog input to the device
                analogInputs.Add(ai);
                // Kept both in the list, which the tick loop walks, and in the device, through
                // which the inputs are exposed.
                device.AddBacnetObject(ai);
            }

            Console.WriteLine($"[BacnetExport] Initialized {NumberOfPoints} analog inputs.");


            // The next instance after the inputs above, so no two analog inputs share an identifier
            ana0 = new AnalogInput<double>(NumberOfPoints, $"360.001-RT40_MV", $"Temperturføler øæåØÆÅ.!", 0.0, BacnetUnitsId.UNITS_DEGREES_CELSIUS)
            {
                m_PROP_HIGH_LIMIT = 50,
                m_PROP_LOW_LIMIT = -50,
                m_PROP_DEADBAND = 5
            };
            ana0.Enable_Reporting(true);
            device.AddBacnetObject(ana0);

            // Create a binary output in the device
            var bo = new BinaryOutput(0, "320.001-JV50_S1", "Start avtrekksvifte", false);
            bo.m_PROP_MINIMUM_ON_TIME = 30;
            bo.m_PROP_MINIMUM_OFF_TIME = 30;
            device.AddBacnetObject(bo);

            // Create a structured view
            var objV = new StructuredView(0, "Content", "A View");
            device.AddBacnetObject(objV);

            BaCSharpObject objR;

            // Add a analog value into the structured view
            objR = new AnalogValue<double>(0, "360.001-RT40_SP", "Settpunkt amsfhnlkasd la", 5465.23, BacnetUnitsId.UNITS_DEGREES_CELSIUS, true);
            objV.AddBacnetObject(objR);
            // Each writable object logs through handler_OnWriteNotify whenever a write to it
            // succeeds.
            objR.OnWriteNotify += handler_OnWriteNotify;

            // Add an analog output into the structured view
            objR = new AnalogOutput<float>(1, "360.001-SB40_C1", "Pådrag shunt varmebatteri", 56f, BacnetUnitsId.UNITS_PERCENT);
            objV.AddBacnetObject(objR);
            objR.OnWriteNotify += handler_OnWriteNotify;



            // Add a multistate output into the structured view
            var mso = new MultiStateOutput(4, "MultiStates navn", "MultiStates beskrivelse", 1, 6);
            // Fills state texts 1 to 6 into the zero-based array slots 0 to 5.
            for (int i = 1; i < 7; i++)
            {
                mso.m_PROP_STATE_TEXT[i - 1] = new BacnetValue("Text Level blblbl ææåØÆÅ " + i);
            }

            objV.AddBacnetObject(mso);


            // Add a structured view into a structured view
            var objV2 = new StructuredView(1, "Complex objects", "Complex objects");
            objV.AddBacnetObject(objV2);

            // Add a trend log objects into a structured view
            trend0 = new TrendLogCustom(0, "Trend signed int", "Trend signed int", 200, BacnetTrendLogValueType.TL_TYPE_SIGN);
            objV2.AddBacnetObject(trend0);

            // Seeds 300 records one second apart, the oldest 300 s back; records 201 to 209 (nine
            // in all) are stored as errors, the rest as i·sin(i/0.01) cast to int.
            for (int i = 0; i < 300; i++)
            {
                var time = DateTime.Now.AddSeconds(-300 + i);
                if (i > 200 && i < 210)
                {
                    trend0.AddValue(new BacnetError(), time, 0, BacnetTrendLogValueType.TL_TYPE_ERROR);
                }
                else
                {
                    trend0.AddValue((int)(i * Math.Sin(i / 0.01)), time, 0);
                }
            }

            trend0.AddValue(new BacnetError(), DateTime.Now, 0, BacnetTrendLogValueType.TL_TYPE_ERROR);

            objR = new BacnetFile(0, "A file", "File description", "c:\\RemoteObject.xml");
            objV2.AddBacnetObject(objR);

            var nC = new BaCSharp.NotificationClass(0, "An alarm sender", "Alarm description");
            device.AddBacnetObject(nC);

            BacnetBitString bbs = new BacnetBitString();
            // Sets bits 0 through 6 of the first bit string passed to both recipients below.
            for (int i = 0; i < 7; i++)
                bbs.SetBit((byte)i);


            BacnetBitString bbsValidDays = new BacnetBitString();
            bbsValidDays.SetBit((int)BacnetDaysOfWeek.SEVEN_DAYWEEK_MONDAY);
            bbsValidDays.SetBit((int)BacnetDaysOfWeek.SEVEN_DAYWEEK_TUESDAY);
            bbsValidDays.SetBit((int)BacnetDaysOfWeek.SEVEN_DAYWEEK_WEDNESDAY);

            var rr = new DeviceReportingRecipient(
                bbs,
                DateTime.MinValue.AddDays(10),
                DateTime.MaxValue,
                new BacnetObjectId(BacnetObjectTypes.OBJECT_DEVICE, 4000),
                4,
                true,
                bbsValidDays);

            nC.AddReportingRecipient(rr);

            // Same settings as the first recipient, but the target is given as an IP address
            // instead of a device object identifier.
            rr = new DeviceReportingRecipient(
                bbs,
                DateTime.MinValue.AddDays(10),
                DateTime.MaxValue,
                new BacnetAddress(BacnetAddressTypes.IP, 0, new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xBA, 0xC0 }),
                4,
                true,
                bbsValidDays);
            nC.AddReportingRecipient(rr);

            // Add a schedule
            var schedule = new Schedule(0, "Schedule", "Schedule");
            device.AddBacnetObject(schedule);
            // Both references point at the present value of analog output 1; the second one also
            // names device 4000.
            schedule.AddPropertyReference(
                new BacnetDeviceObjectPropertyReference(
                    new BacnetObjectId(BacnetObjectTypes.OBJECT_ANALOG_OUTPUT, 1),
                    BacnetPropertyIds.PROP_PRESENT_VALUE
                    , null));

            schedule.AddPropertyReference(
                new BacnetDeviceObjectPropertyReference(
                    new BacnetObjectId(BacnetObjectTypes.OBJECT_ANALOG_OUTPUT, 1),
                    BacnetPropertyIds.PROP_PRESENT_VALUE,
                    new BacnetObjectId(BacnetObjectTypes.OBJECT_DEVICE, 4000))
                );

            schedule.PROP_SCHEDULE_DEFAULT = 452;

            // Turns .NET's Sunday-first numbering into a Monday-first index, so Monday is 0 and
            // Sunday is 6; on a Wednesday (3) this gives 2. The entry starts 10 s from now.
            schedule.AddSchedule(DateTime.Now.DayOfWeek == DayOfWeek.Sunday ? 6 : (int)DateTime.Now.DayOfWeek - 1, DateTime.Now.AddSeconds(10), 900);
            schedule.PROP_OUT_OF_SERVICE = false;

            // Add a calendar
            var cal = new BaCSharp.Calendar(0, "Test Calendar", "A Yabe calendar");
            device.AddBacnetObject(cal);
        }


        /// <summary>
        /// Each random byte is reduced modulo the 62-character alphabet to pick one letter or
        /// digit, giving exactly length characters.
        /// </summary>
        static string GenerateRandomString(int length)
        {
            byte[] bytes = new byte[length];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return new string(bytes.Select(b => "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789"[b % "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789".Length]).ToArray());
        }

        static void handler_OnWriteNotify(BaCSharpObject sender, BacnetPropertyIds propId)
        {
            Console.WriteLine("[BacnetExport] Write success into object : " + sender.ToString());
        }
    }
}
