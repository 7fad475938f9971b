// Stand-in for the BACnet/IP stack that BacnetExport builds on (BaCSharp, BacnetDriver.Lib). It keeps
// the device and its objects in memory with the members BacnetExport uses; it does no networking, and
// BacnetActivity.StartActivity only marks the device as running.
using BacnetDriver.Lib;

namespace BacnetDriver.Lib
{
    public enum BacnetObjectTypes
    {
        OBJECT_ANALOG_INPUT = 0, OBJECT_ANALOG_OUTPUT = 1, OBJECT_ANALOG_VALUE = 2, OBJECT_BINARY_OUTPUT = 4,
        OBJECT_CALENDAR = 6, OBJECT_DEVICE = 8, OBJECT_FILE = 10, OBJECT_MULTI_STATE_OUTPUT = 14,
        OBJECT_NOTIFICATION_CLASS = 15, OBJECT_SCHEDULE = 17, OBJECT_TRENDLOG = 20, OBJECT_STRUCTURED_VIEW = 29
    }

    public enum BacnetPropertyIds { PROP_PRESENT_VALUE = 85 }

    public enum BacnetUnitsId { UNITS_PERCENT = 98, UNITS_DEGREES_CELSIUS = 62 }

    public enum BacnetTrendLogValueType { TL_TYPE_SIGN = 4, TL_TYPE_ERROR = 9 }

    public enum BacnetDaysOfWeek
    {
        SEVEN_DAYWEEK_MONDAY = 0, SEVEN_DAYWEEK_TUESDAY = 1, SEVEN_DAYWEEK_WEDNESDAY = 2, SEVEN_DAYWEEK_THURSDAY = 3,
        SEVEN_DAYWEEK_FRIDAY = 4, SEVEN_DAYWEEK_SATURDAY = 5, SEVEN_DAYWEEK_SUNDAY = 6
    }

    public enum BacnetAddressTypes { None, IP }

    /// <summary>A unit as readable text, e.g. "°C".</summary>
    public sealed record BacnetUnits(BacnetUnitsId Id)
    {
        public override string ToString() => Id switch
        {
            BacnetUnitsId.UNITS_DEGREES_CELSIUS => "°C",
            BacnetUnitsId.UNITS_PERCENT => "%",
            _ => Id.ToString()
        };
    }

    public struct BacnetObjectId
    {
        public BacnetObjectTypes type;
        public uint instance;

        public BacnetObjectId(BacnetObjectTypes type, uint instance)
        {
            this.type = type;
            this.instance = instance;
        }

        public override string ToString() => $"{type}:{instance}";
    }

    public sealed class BacnetValue
    {
        public object? Value { get; }

        public BacnetValue(object? value) => Value = value;

        public T GetUnit<T>() => (T)(object)new BacnetUnits((BacnetUnitsId)Value!);

        public override string ToString() => Value?.ToString() ?? string.Empty;
    }

    public sealed class BacnetError { }

    public sealed class BacnetBitString
    {
        private readonly List<int> _bits = new();

        public void SetBit(int bit)
        {
            if (!_bits.Contains(bit)) _bits.Add(bit);
        }
    }

    public sealed record BacnetAddress(BacnetAddressTypes Type, ushort Net, byte[] Adr);

    public sealed record BacnetDeviceObjectPropertyReference(BacnetObjectId ObjectId, BacnetPropertyIds PropertyId, BacnetObjectId? DeviceId);
}

namespace BaCSharp
{
    public delegate void WriteNotificationCallbackHandler(BaCSharpObject sender, BacnetPropertyIds propId);

    public class BaCSharpObject
    {
        public BacnetObjectId m_PROP_OBJECT_IDENTIFIER;
        public string m_PROP_OBJECT_NAME;
        public string m_PROP_DESCRIPTION;
        public event WriteNotificationCallbackHandler? OnWriteNotify;

        public BaCSharpObject(BacnetObjectTypes type, uint instance, string name, string description)
        {
            m_PROP_OBJECT_IDENTIFIER = new BacnetObjectId(type, instance);
            m_PROP_OBJECT_NAME = name;
            m_PROP_DESCRIPTION = description;
        }

        /// <summary>
        /// Nothing in this stub calls NotifyWrite, so handlers on OnWriteNotify never run; in the
        /// BaCSharp stack, a property write from a BACnet client raises this event.
        /// </summary>
        protected void NotifyWrite(BacnetPropertyIds propId) => OnWriteNotify?.Invoke(this, propId);

        public override string ToString() => $"{m_PROP_OBJECT_IDENTIFIER} {m_PROP_OBJECT_NAME}";
    }

    /// <summary>An object that holds other objects: the device and structured views.</summary>
    public class BaCSharpContainer : BaCSharpObject
    {
        public List<BaCSharpObject> Objects { get; } = new();

        public BaCSharpContainer(BacnetObjectTypes type, uint instance, string name, string description)
            : base(type, instance, name, description) { }

        public void AddBacnetObject(BaCSharpObject obj) => Objects.Add(obj);
    }

    public class DeviceObject : BaCSharpContainer
    {
        public bool Running { get; internal set; }

        public DeviceObject(uint deviceId, string name, string description, bool useStructuredView)
            : base(BacnetObjectTypes.OBJECT_DEVICE, deviceId, name, description) { }

        /// <summary>Would bind the objects to the native stack; here they stay as they are.</summary>
        public void Cli2Native() { }
    }

    public class StructuredView : BaCSharpContainer
    {
        public StructuredView(int id, string name, string description)
            : base(BacnetObjectTypes.OBJECT_STRUCTURED_VIEW, (uint)id, name, description) { }
    }

    public abstract class AnalogObject<T> : BaCSharpObject
    {
        public T internal_PROP_PRESENT_VALUE;
        public BacnetValue m_PROP_UNITS;
        public T? m_PROP_HIGH_LIMIT;
        public T? m_PROP_LOW_LIMIT;
        public T? m_PROP_DEADBAND;
        public bool ReportingEnabled { get; private set; }

        protected AnalogObject(BacnetObjectTypes type, int id, string name, string description, T value, BacnetUnitsId unit)
            : base(type, (uint)id, name, description)
        {
            internal_PROP_PRESENT_VALUE = value;
            m_PROP_UNITS = new BacnetValue(unit);
        }

        /// <summary>
        /// Here it only sets a flag, and the limits and deadband are never checked; in the BaCSharp
        /// stack it turns on intrinsic reporting, which raises events when the value leaves the
        /// limits.
        /// </summary>
        public void Enable_Reporting(bool enabled) => ReportingEnabled = enabled;
    }

    public class AnalogInput<T> : AnalogObject<T>
    {
        public AnalogInput(int id, string name, string description, T value, BacnetUnitsId unit)
            : base(BacnetObjectTypes.OBJECT_ANALOG_INPUT, id, name, description, value, unit) { }
    }

    public class AnalogOutput<T> : AnalogObject<T>
    {
        public AnalogOutput(int id, string name, string description, T value, BacnetUnitsId unit)
            : base(BacnetObjectTypes.OBJECT_ANALOG_OUTPUT, id, name, description, value, unit) { }
    }

    public class AnalogValue<T> : AnalogObject<T>
    {
        public bool Writable { get; }

        public AnalogValue(int id, string name, string description, T value, BacnetUnitsId unit, bool writable)
            : base(BacnetObjectTypes.OBJECT_ANALOG_VALUE, id, name, description, value, unit) => Writable = writable;
    }

    public class BinaryOutput : BaCSharpObject
    {
        public bool internal_PROP_PRESENT_VALUE;
        public uint m_PROP_MINIMUM_ON_TIME;
        public uint m_PROP_MINIMUM_OFF_TIME;

        public BinaryOutput(int id, string name, string description, bool value)
            : base(BacnetObjectTypes.OBJECT_BINARY_OUTPUT, (uint)id, name, description) => internal_PROP_PRESENT_VALUE = value;
    }

    public class MultiStateOutput : BaCSharpObject
    {
        public uint internal_PROP_PRESENT_VALUE;
        public BacnetValue[] m_PROP_STATE_TEXT;

        public MultiStateOutput(int id, string name, string description, uint value, uint numberOfStates)
            : base(BacnetObjectTypes.OBJECT_MULTI_STATE_OUTPUT, (uint)id, name, description)
        {
            internal_PROP_PRESENT_VALUE = value;
            m_PROP_STATE_TEXT = new BacnetValue[numberOfStates];
        }
    }

    public class TrendLog : BaCSharpObject
    {
        private readonly int _bufferSize;
        private readonly BacnetTrendLogValueType _valueType;
        public List<(object Value, DateTime Time, uint Status, BacnetTrendLogValueType Type)> LogBuffer { get; } = new();

        public TrendLog(int id, string name, string description, int bufferSize, BacnetTrendLogValueType valueType)
            : base(BacnetObjectTypes.OBJECT_TRENDLOG, (uint)id, name, description)
        {
            _bufferSize = bufferSize;
            _valueType = valueType;
        }

        /// <summary>Keeps the newest bufferSize records.</summary>
        public void AddValue(object value, DateTime time, uint status, BacnetTrendLogValueType? type = null)
        {
            LogBuffer.Add((value, time, status, type ?? _valueType));
            if (LogBuffer.Count > _bufferSize) LogBuffer.RemoveAt(0);
        }
    }

    public class TrendLogCustom : TrendLog
    {
        public TrendLogCustom(int id, string name, string description, int bufferSize, BacnetTrendLogValueType valueType)
            : base(id, name, description, bufferSize, valueType) { }
    }

    public class BacnetFile : BaCSharpObject
    {
        public string FilePath { get; }

        public BacnetFile(int id, string name, string description, string filePath)
            : base(BacnetObjectTypes.OBJECT_FILE, (uint)id, name, description) => FilePath = filePath;
    }

    public sealed class DeviceReportingRecipient
    {
        public object Recipient { get; }

        /// <summary>
        /// Both constructors keep only the recipient and drop the valid days, times, process
        /// identifier, confirmation flag and transitions, which a BACnet destination carries and
        /// the stack keeps.
        /// </summary>
        public DeviceReportingRecipient(BacnetBitString validDays, DateTime fromTime, DateTime toTime, BacnetObjectId device,
            uint processIdentifier, bool issueConfirmedNotifications, BacnetBitString transitions)
            => Recipient = device;

        public DeviceReportingRecipient(BacnetBitString validDays, DateTime fromTime, DateTime toTime, BacnetAddress address,
            uint processIdentifier, bool issueConfirmedNotifications, BacnetBitString transitions)
            => Recipient = address;
    }

    public class NotificationClass : BaCSharpObject
    {
        public List<DeviceReportingRecipient> RecipientList { get; } = new();

        public NotificationClass(int id, string name, string description)
            : base(BacnetObjectTypes.OBJECT_NOTIFICATION_CLASS, (uint)id, name, description) { }

        public void AddReportingRecipient(DeviceReportingRecipient recipient) => RecipientList.Add(recipient);
    }

    public class Schedule : BaCSharpObject
    {
        public object? PROP_SCHEDULE_DEFAULT;
        public bool PROP_OUT_OF_SERVICE = true;
        public List<BacnetDeviceObjectPropertyReference> PropertyReferences { get; } = new();
        public List<(int Day, DateTime Time, object Value)> WeeklySchedule { get; } = new();

        public Schedule(int id, string name, string description)
            : base(BacnetObjectTypes.OBJECT_SCHEDULE, (uint)id, name, description) { }

        public void AddPropertyReference(BacnetDeviceObjectPropertyReference reference) => PropertyReferences.Add(reference);

        public void AddSchedule(int day, DateTime time, object value) => WeeklySchedule.Add((day, time, value));
    }

    public class Calendar : BaCSharpObject
    {
        public Calendar(int id, string name, string description)
            : base(BacnetObjectTypes.OBJECT_CALENDAR, (uint)id, name, description) { }
    }

    public static class BacnetActivity
    {
        /// <summary>Would open the BACnet/IP port and answer requests; the stand-in only marks the device running.</summary>
        public static void StartActivity(DeviceObject device) => device.Running = true;
    }
}
