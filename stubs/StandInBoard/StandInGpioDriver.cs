// Stand-in for the Raspberry Pi's GPIO: a System.Device.Gpio driver that keeps each pin's mode and
// value in memory, so that code written for the board runs on a machine without one. Chosen by
// HARDWARE_STANDIN=1.
using System.Device.Gpio;

namespace StandInBoard;

public class StandInGpioDriver : GpioDriver
{
    private readonly Dictionary<int, (PinMode Mode, PinValue Value)> _pins = new();

    protected override int PinCount => 28;

    internal Dictionary<int, bool> Pins()
    {
        lock (_pins) return _pins.ToDictionary(p => p.Key, p => p.Value.Value == PinValue.High);
    }

    /// <summary>The value last written to or read from a pin; a person's view of the board.</summary>
    public PinValue this[int pin]
    {
        get { lock (_pins) return _pins.TryGetValue(pin, out var p) ? p.Value : PinValue.Low; }
        set
        {
            lock (_pins) _pins[pin] = (_pins.TryGetValue(pin, out var p) ? p.Mode : PinMode.Input, value);
            Board.WriteState();
        }
    }

    protected override void OpenPin(int pinNumber)
    {
        lock (_pins) _pins.TryAdd(pinNumber, (PinMode.Input, PinValue.Low));
    }

    protected override void ClosePin(int pinNumber)
    {
        lock (_pins) _pins.Remove(pinNumber);
    }

    protected override void SetPinMode(int pinNumber, PinMode mode)
    {
        lock (_pins) _pins[pinNumber] = (mode, this[pinNumber]);
    }

    protected override PinMode GetPinMode(int pinNumber)
    {
        lock (_pins) return _pins.TryGetValue(pinNumber, out var p) ? p.Mode : PinMode.Input;
    }

    protected override bool IsPinModeSupported(int pinNumber, PinMode mode) => true;

    protected override PinValue Read(int pinNumber) => this[pinNumber];

    protected override void Write(int pinNumber, PinValue value) => this[pinNumber] = value;

    protected override WaitForEventResult WaitForEvent(int pinNumber, PinEventTypes eventTypes, CancellationToken cancellationToken)
    {
        cancellationToken.WaitHandle.WaitOne();
        return new WaitForEventResult { TimedOut = true };
    }

    protected override void AddCallbackForPinValueChangedEvent(int pinNumber, PinEventTypes eventTypes, PinChangeEventHandler callback) { }

    protected override void RemoveCallbackForPinValueChangedEvent(int pinNumber, PinChangeEventHandler callback) { }
}
