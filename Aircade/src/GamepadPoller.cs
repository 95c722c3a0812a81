using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace Dravitix;

/// <summary>
/// Polls the first XInput controller on the dispatcher: button changes by GamepadMap's names,
/// the right stick as look movement, connects and disconnects, and the device's vibration mirrored
/// to the controller's rumble.
/// </summary>
public sealed class GamepadPoller : IDisposable
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(16) };
    private readonly Action<string, bool> _button;
    private readonly Action<double, double> _look;
    private readonly Action _releaseLook;
    private readonly Action<bool> _connected;
    private readonly Func<Task<bool>> _isVibrating;
    private readonly Dictionary<string, bool> _pressed = [];
    private long _lastPoll = Stopwatch.GetTimestamp(), _lastRumbleCheck;
    private bool _isConnected, _looking, _checking, _rumbling;

    public GamepadPoller(Action<string, bool> button, Action<double, double> look, Action releaseLook,
                         Action<bool> connected, Func<Task<bool>> isVibrating)
    {
        (_button, _look, _releaseLook, _connected, _isVibrating) = (button, look, releaseLook, connected, isVibrating);
        _timer.Tick += (_, _) => Poll();
        _timer.Start();
    }

    private void Poll()
    {
        var seconds = Stopwatch.GetElapsedTime(_lastPoll).TotalSeconds;
        _lastPoll = Stopwatch.GetTimestamp();
        XInputState state = default;
        bool connected;
        try { connected = XInputGetState(0, out state) == 0; }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { connected = false; }
        if (connected != _isConnected)
        {
            _isConnected = connected;
            // A controller that goes away lets go of whatever it held.
            if (!connected) Release();
            _connected(connected);
        }
        if (!connected) return;

        var pad = state.Gamepad;
        foreach (var (name, down) in GamepadMap.Buttons(pad.Buttons, pad.LeftTrigger, pad.RightTrigger, pad.ThumbLX, pad.ThumbLY))
            if (_pressed.GetValueOrDefault(name) != down)
            {
                _pressed[name] = down;
                _button(name, down);
            }
        if (GamepadMap.Look(pad.ThumbRX, pad.ThumbRY) is { } speed)
        {
            _looking = true;
            _look(speed.DX * seconds, speed.DY * seconds);
        }
        else if (_looking)
        {
            _looking = false;
            _releaseLook();
        }
        if (!_checking && Stopwatch.GetElapsedTime(_lastRumbleCheck).TotalMilliseconds >= 250) MirrorRumbleAsync();
    }

    private async void MirrorRumbleAsync()
    {
        _checking = true;
        _lastRumbleCheck = Stopwatch.GetTimestamp();
        try
        {
            var vibrating = await _isVibrating();
            if (vibrating != _rumbling && _isConnected) Rumble(vibrating);
        }
        finally { _checking = false; }
    }

    private void Rumble(bool on)
    {
        _rumbling = on;
        var vibration = new XInputVibration { Left = (ushort)(on ? 40000 : 0), Right = (ushort)(on ? 40000 : 0) };
        try { XInputSetState(0, ref vibration); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
    }

    private void Release()
    {
        foreach (var name in _pressed.Where(p => p.Value).Select(p => p.Key).ToList())
        {
            _pressed[name] = false;
            _button(name, false);
        }
        if (_looking) _releaseLook();
        _looking = false;
        _rumbling = false;
    }

    public void Dispose()
    {
        _timer.Stop();
        if (_rumbling && _isConnected) Rumble(false);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct XInputGamepad
    {
        public ushort Buttons;
        public byte LeftTrigger, RightTrigger;
        public short ThumbLX, ThumbLY, ThumbRX, ThumbRY;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct XInputState
    {
        public uint PacketNumber;
        public XInputGamepad Gamepad;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct XInputVibration
    {
        public ushort Left, Right;
    }

    [DllImport("xinput1_4.dll")]
    private static extern int XInputGetState(int userIndex, out XInputState state);

    [DllImport("xinput1_4.dll")]
    private static extern int XInputSetState(int userIndex, ref XInputVibration vibration);
}
