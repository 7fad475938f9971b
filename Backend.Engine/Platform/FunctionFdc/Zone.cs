/*
 * Derives a zone's aggregate alarm status whenever a device status under
 * Zones/<zone>/<device>/Status arrives. ProcessZone reads every device status for that zone from
 * the database and folds them, together with the zone's DI1 and DI2 alarm flags, into one of four
 * statuses. It publishes that status retained on Zones/<zone>/Status and drives up to two digital
 * outputs assigned to the zone. It also records a receive time per numeric device id in
 * pulseDevices and drops the entry when a device's status is deleted.
 */
using Shared.Database;
using MQTTnet.Server;
using MQTTnet.Protocol;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Collections.Generic;
using System;

namespace Backend.Engine.Platform.FunctionFdc;

public class ZoneLogic
{
    private readonly AppDb db;
    private readonly MqttServer mqtt;

    /// <summary>
    /// device - Status
    /// </summary>
    public readonly Dictionary<int, DeviceStatus> pulseDevices;

    public ZoneLogic(AppDb appDb, MqttServer mqttServer)
    {
        db = appDb ?? throw new ArgumentNullException(nameof(appDb));
        mqtt = mqttServer ?? throw new ArgumentNullException(nameof(mqttServer));

        // Initialize collections
        pulseDevices = new Dictionary<int, DeviceStatus>();
    }

    /// <summary>
    /// Every path returns IsValidZone(topic), so callers learn whether the topic belongs to a zone,
    /// not whether any work was done. Only four-part topics ending in /Status are processed; other
    /// valid zone topics return true untouched. The calling thread blocks for 2 ms first.
    /// </summary>
    public bool ProcessZone(string topic, string payload)
    {
        Thread.Sleep(2); // Debounce
        string[] topicParts = topic.Split('/');
        if (!IsValidZone(topic) || !topic.EndsWith("/Status") || topicParts.Length != 4) // all zone messages
            return IsValidZone(topic);

        string zoneId = topicParts[1];
        // A non-numeric device segment, such as DI1, leaves deviceId at 0, which later skips the
        // pulse timestamp.
        int.TryParse(topicParts[2], out var deviceId);

        // The + matches one segment, giving every device status in this zone keyed by its full
        // topic.
        Dictionary<string, string> allZoneDevices = db.GetWithPattern($"Zones/{zoneId}/+/Status");

        // A missing or non-boolean value counts as no alarm.
        bool sensorOffline = bool.TryParse(db.Get($"Zones/{zoneId}/DI1/Alarm"), out bool output) && output;
        bool damperFault = bool.TryParse(db.Get($"Zones/{zoneId}/DI2/Alarm"), out bool result) && result;

        string do1Zone = db.Get($"IO/DO1Zone");
        // An unparsable function id becomes 0 and is cast as is.
        int.TryParse(db.Get($"IO/DO1Function"), out var do1FunId);
        DigitalOutput DO1 = new("IO/DO1", do1Zone, (DigitalOutputFunctionEnum)do1FunId);
        
        string do2Zone = db.Get($"IO/DO2Zone");
        int.TryParse(db.Get($"IO/DO2Function"), out var do2FunId);
        DigitalOutput DO2 = new("IO/DO2", do2Zone, (DigitalOutputFunctionEnum)do2FunId);

        // An empty payload marks a deletion: the device is dropped from the local snapshot so it
        // no longer contributes, and its pulse entry is removed.
        if (payload.Length == 0) // delete
        {
            allZoneDevices.Remove(topic);
            pulseDevices.Remove(deviceId);
        }

        // Before the broker runs nothing is published, but the deletion above has already been
        // applied to pulseDevices.
        if (mqtt?.IsStarted != true)
            return IsValidZone(topic);

        bool dampers = false, sensors = false;
        foreach (var device in allZoneDevices)
        {
            // Unparsable values become 0; values matching none of the four cases add nothing.
            int.TryParse(device.Value, out var value);
            switch ((Status)value)
            {
                case Status.ALARM_DAMPER:
                    dampers = true;
                    break;
                case Status.ALARM_SENSOR:
                    sensors = true;
                    break;
                case Status.ALARM_SENSOR_AND_DAMPER:
                    dampers = true; sensors = true;
                    break;
                case Status.OK: break;
            }

            // Once both flags are set the result cannot change, so the scan stops early.
            if (dampers & sensors)
                break;
        }
        // A DI1 or DI2 alarm counts as a sensor alarm even if no device reports one; e.g.
        // damper-only device alarms plus a DI2 alarm give ALARM_SENSOR_AND_DAMPER.
        if (sensorOffline || damperFault)
            sensors = true;

        Status zoneStatus = (dampers, sensors) switch
        {
            (false, false) => Status.OK,
            (true, false) => Status.ALARM_DAMPER,
            (false, true) => Status.ALARM_SENSOR,
            (true, true) => Status.ALARM_SENSOR_AND_DAMPER
        };

        mqtt.InjectApplicationMessage($"Zones/{zoneId}/Status", ((int)zoneStatus).ToString(), MqttQualityOfServiceLevel.AtMostOnce, true);
        // Each output reacts only when it is configured for this zone, so one call per output is
        // enough.
        setDo(zoneId, zoneStatus, DO1);
        setDo(zoneId, zoneStatus, DO2);

        // Only ids 1..100000 get a pulse timestamp, and a deleted device none.
        if (payload.Length == 0 || deviceId <= 0 || deviceId > 100000)
            return IsValidZone(topic);
        // Overwrites any earlier entry, replacing the timestamp and resetting Init to false.
        pulseDevices[deviceId] = new DeviceStatus(DateTime.Now);
        return IsValidZone(topic);
    }

    /// <summary>
    /// The zone match is an exact string compare against the topic segment, so "3" matches but "03"
    /// does not. Active-high outputs publish "true" in alarm and "false" when OK, and active-low
    /// outputs do the reverse. Disabled, internal-fault and unknown functions publish nothing, and
    /// so do statuses other than the four. Every publish is retained.
    /// </summary>
    private void setDo(string zone, Status zoneStatus, DigitalOutput output)
    {
        if (!zone.Equals(output.Zone))
            return;

        if (zoneStatus == Status.OK)
        {
            switch (output.Function)
            {
                case DigitalOutputFunctionEnum.ZONE_ALARM_ACTIVE_HIGH:
                    mqtt.InjectApplicationMessage(output.Topic, "false", MqttQualityOfServiceLevel.AtMostOnce, true); break;
                case DigitalOutputFunctionEnum.ZONE_ALARM_ACTIVE_LOW:
                    mqtt.InjectApplicationMessage(output.Topic, "true", MqttQualityOfServiceLevel.AtMostOnce, true); break;
                case DigitalOutputFunctionEnum.AHU_STOP_SIGNAL_ACTIVE_HIGH:
                    mqtt.InjectApplicationMessage(output.Topic, "false", MqttQualityOfServiceLevel.AtMostOnce, true); break;
                case DigitalOutputFunctionEnum.AHU_STOP_SIGNAL_ACTIVE_LOW:
                    mqtt.InjectApplicationMessage(output.Topic, "true", MqttQualityOfServiceLevel.AtMostOnce, true); break;
                case DigitalOutputFunctionEnum.DISABLED:
                case DigitalOutputFunctionEnum.INTERNAL_FAULT:
                default:
                    break;
            }
            return;
        }

        if (zoneStatus == Status.ALARM_DAMPER || zoneStatus == Status.ALARM_SENSOR || zoneStatus == Status.ALARM_SENSOR_AND_DAMPER)
            switch (output.Function)
            {
                case DigitalOutputFunctionEnum.ZONE_ALARM_ACTIVE_HIGH:
                    mqtt.InjectApplicationMessage(output.Topic, "true", MqttQualityOfServiceLevel.AtMostOnce, true); break;
                case DigitalOutputFunctionEnum.ZONE_ALARM_ACTIVE_LOW:
                    mqtt.InjectApplicationMessage(output.Topic, "false", MqttQualityOfServiceLevel.AtMostOnce, true); break;
                case DigitalOutputFunctionEnum.AHU_STOP_SIGNAL_ACTIVE_HIGH:
                    mqtt.InjectApplicationMessage(output.Topic, "true", MqttQualityOfServiceLevel.AtMostOnce, true); break;
                case DigitalOutputFunctionEnum.AHU_STOP_SIGNAL_ACTIVE_LOW:
                    mqtt.InjectApplicationMessage(output.Topic, "false", MqttQualityOfServiceLevel.AtMostOnce, true); break;
                case DigitalOutputFunctionEnum.DISABLED:
                case DigitalOutputFunctionEnum.INTERNAL_FAULT:
                default:
                    break;
            }
    }

    /// <summary>
    /// Accepts topics that start with Zones/ and whose next segment, up to the following slash or
    /// the end, parses as an integer from 1 to 100. For example, Zones/7/12/Status is valid, but
    /// Zones/0/1/Status and Zones/abc are not. The prefix comparison is ordinal and case-sensitive.
    /// </summary>
    private static bool IsValidZone(string topic)
    {
        ReadOnlySpan<char> span = topic.AsSpan();

        if (!span.StartsWith("Zones/".AsSpan(), StringComparison.Ordinal))
            return false;

        span = span[6..];
        int slashIndex = span.IndexOf('/');
        ReadOnlySpan<char> zonePart = slashIndex == -1 ? span : span[..slashIndex];

        return int.TryParse(zonePart, out var zoneId) && zoneId >= 1 && zoneId <= 100;
    }

}

/// <summary>
/// Stores the time a device's status was last received; ZoneLogic never sets Init.
/// </summary>
public class DeviceStatus
{
    public DateTime Timestamp { get; set; }
    public bool Init { get; set; }

    public DeviceStatus(DateTime timestamp)
    {
        Timestamp = timestamp;
    }
}

/// <summary>
/// Topic is where the output state is published, Zone is compared as a string with the zone id, and
/// Function selects the polarity used in setDo.
/// </summary>
public record DigitalOutput(string Topic, string Zone, DigitalOutputFunctionEnum Function);
