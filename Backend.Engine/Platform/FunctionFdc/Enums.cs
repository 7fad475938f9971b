/*
 * Defines the numeric codes for fire damper control: damper mode and status, the roles of digital
 * inputs and outputs, overall alarm status, and zone test status. Each member has an explicit
 * value starting at 1, so 0 matches no member.
 */
namespace Backend.Engine.Platform.FunctionFdc {
    /// <summary>
    /// Operating mode for a damper.
    /// </summary>
    public enum DamperMode {
        FIRE = 1,
        SMOKE = 2,
    }
    public enum DamperStatus {
        OPENED = 1,
        CLOSED = 2,
        OPENING = 3,
        CLOSING = 4,
        ERROR_OPENING = 5,
        ERROR_CLOSING = 6,
        ERROR_OPEN_TIME = 7,
        ERROR_CLOSE_TIME = 8,
    }
    /// <summary>
    /// Function for digital input (DI).
    /// </summary>
    public enum DigitalInputFunction {
        DISABLED = 1,
        /// <summary>
        /// Each input role comes as an NC and an NO pair, choosing which contact state counts as
        /// active.
        /// </summary>
        SENSOR_ALARM_NC = 2,
        SENSOR_ALARM_NO = 3,
        AUX_ALARM_NC = 4,
        AUX_ALARM_NO = 5,
        MANUAL_TEST_TRIGGER_NC = 6,
        MANUAL_TEST_TRIGGER_NO = 7,
        AHU_RUNNING_NC = 8,
        AHU_RUNNING_NO = 9,
    }
    /// <summary>
    /// Function for digital output (DO).
    /// </summary>
    public enum DigitalOutputFunctionEnum {
        DISABLED = 1,
        /// <summary>
        /// The HIGH and LOW variants choose which output level signals the active state.
        /// </summary>
        ZONE_ALARM_ACTIVE_HIGH = 2,
        ZONE_ALARM_ACTIVE_LOW = 3,
        AHU_STOP_SIGNAL_ACTIVE_HIGH = 4,
        AHU_STOP_SIGNAL_ACTIVE_LOW = 5,
        INTERNAL_FAULT = 6,
    }
    public enum Status {
        OK = 1,
        ALARM_SENSOR = 2,
        ALARM_DAMPER = 3,
        /// <summary>
        /// This is a separate code, not a bit combination: 2 | 3 gives 3, not 4.
        /// </summary>
        ALARM_SENSOR_AND_DAMPER = 4,
    }
    /// <summary>Zone test execution status.</summary>
    public enum ZoneTestStatus {
        OK = 1,
        TEST_STARTED = 2,
        TEST_ERROR = 3,
    }
}
