namespace Dravitix;

/// <summary>One touch-point change for the emulator: position, or release when Down is false.</summary>
/// <param name="Id">Stable finger number, so a joystick moves the same finger every frame.</param>
/// <param name="X">Horizontal position in the emulator resolution.</param>
/// <param name="Y">Vertical position in the emulator resolution.</param>
/// <param name="Down">Whether the finger is touching; false lifts it.</param>
public readonly record struct TouchPoint(int Id, int X, int Y, bool Down);

/// <summary>
/// Translates held keys into touch points by the current KeyMap. Pure state machine,
/// no input or process dependencies, so it is unit-testable with fake key events.
/// </summary>
public sealed class KeyMapper
{
    /// <summary>
    /// Bindings are addressed by index; finger ids are index + 1, so reordering bindings changes
    /// which finger a binding owns.
    /// </summary>
    private KeyMap _map;
    private int _width, _height;
    private readonly HashSet<string> _held;
    private readonly HashSet<int> _activeJoysticks;
    private (double X, double Y)? _lookPosition;

    public KeyMapper(KeyMap map, int width, int height)
    {
        _map = map;
        _width = width;
        _height = height;
        _held = [];
        _activeJoysticks = [];
    }

    public KeyMapper(KeyMap map) : this(map, Engine.Width, Engine.Height) { }

    /// <summary>True when this mapping uses the physical key for any action.</summary>
    public bool IsBound(string key) => _map.Bindings.Any(b => b.Uses(key));

    /// <summary>Turns one mouse movement into drag touches for the look action.</summary>
    public IReadOnlyList<TouchPoint> LookMove(double dx, double dy)
    {
        var index = _map.Bindings.FindIndex(b => b.Type == "look");
        // No movement sends nothing, so a zero delta never starts a touch.
        if (index < 0 || dx == 0 && dy == 0) return Array.Empty<TouchPoint>();
        var look = _map.Bindings[index];
        var id = index + 1;
        var x = look.X * _width;
        var y = look.Y * _height;
        var points = new List<TouchPoint>();
        // The first move after a release puts the finger down at the look centre before dragging.
        if (_lookPosition is not { } current)
        {
            current = (x, y);
            points.Add(Point(id, x, y, true));
        }
        // The limit uses height for both axes, e.g. Radius 0.25 at height 1080 allows 270 pixels
        // each way.
        var r = look.Radius * _height;
        // Tested with the pending delta, so the finger is recentred before it would pass the limit
        // rather than after.
        if (Math.Abs(current.X + dx - x) > r || Math.Abs(current.Y + dy - y) > r)
        {   // Lift and touch again before the drag reaches this mapping's limit.
            points.Add(Point(id, current.X, current.Y, false));
            current = (x, y);
            points.Add(Point(id, x, y, true));
        }
        current = (current.X + dx, current.Y + dy);
        points.Add(Point(id, current.X, current.Y, true));
        _lookPosition = current;
        return points;
    }

    /// <summary>Lifts the look finger, or releases nothing when the map has no view action.</summary>
    public IReadOnlyList<TouchPoint> ReleaseLook()
    {
        var index = _map.Bindings.FindIndex(b => b.Type == "look");
        // Nothing is sent when the finger is already up, so calling this twice is harmless.
        if (index < 0 || _lookPosition is not { } current) return Array.Empty<TouchPoint>();
        _lookPosition = null;
        return [Point(index + 1, current.X, current.Y, false)];
    }

    /// <summary>
    /// Truncates then clamps into the screen, e.g. x 1920.7 at width 1920 gives 1919.
    /// </summary>
    private TouchPoint Point(int id, double x, double y, bool down)
        => new(id, Math.Clamp((int)x, 0, _width - 1), Math.Clamp((int)y, 0, _height - 1), down);

    /// <summary>Call on a physical key-down (ignore OS auto-repeat upstream is fine; repeats here are no-ops).</summary>
    public IReadOnlyList<TouchPoint> KeyDown(string key)
    {
        if (!_held.Add(key)) return Array.Empty<TouchPoint>();   // already held: ignore repeat
        return Update(key, true);
    }

    /// <summary>Call on a physical key-up.</summary>
    public IReadOnlyList<TouchPoint> KeyUp(string key)
    {
        // Keys that were never recorded as held produce no release, matching KeyDown's repeat
        // filter.
        if (!_held.Remove(key)) return Array.Empty<TouchPoint>();
        return Update(key, false);
    }

    /// <summary>Releases all touches, for when the emulator window loses focus.</summary>
    public IReadOnlyList<TouchPoint> ReleaseAll()
    {
        var points = new List<TouchPoint>();
        // Copied first because KeyUp removes from the set being iterated.
        foreach (var key in _held.ToArray()) points.AddRange(KeyUp(key));
        points.AddRange(ReleaseLook());
        return points;
    }

    private List<TouchPoint> Update(string key, bool pressed)
    {
        var points = new List<TouchPoint>();
        for (var i = 0; i < _map.Bindings.Count; i++)
        {
            var b = _map.Bindings[i];
            var id = i + 1; // 0 is the mouse; mapper-owned fingers start at 1

            if (b.Type == "joystick")
            {
                // Any of the four direction keys recomputes the whole stick from every held key,
                // not just the one that changed.
                if (b.Up == key || b.Down == key || b.Left == key || b.Right == key)
                    points.AddRange(UpdateJoystick(b, id));
            }
            else if (b.Type == "tap" && b.Key == key)
            {
                // Uses pressed directly, so key-up sends the release at the same spot.
                points.Add(new TouchPoint(id, ToX(b.X), ToY(b.Y), pressed));
            }
        }
        return points;
    }

    private IEnumerable<TouchPoint> UpdateJoystick(KeyBinding b, int id)
    {
        // Opposite keys cancel out, e.g. Left and Right held give dx 0.
        double dx = Axis(b.Right) - Axis(b.Left);
        double dy = Axis(b.Down) - Axis(b.Up);
        int cx = ToX(b.X), cy = ToY(b.Y);
        if (dx == 0 && dy == 0) // all four released: lift the finger once
        {
            if (_activeJoysticks.Remove(id)) yield return new TouchPoint(id, cx, cy, false);
            yield break;
        }
        // The first deflection sends a down at the centre before the moved point, so the drag
        // starts from the stick centre.
        if (_activeJoysticks.Add(id)) yield return new TouchPoint(id, cx, cy, true);

        // Normalize so diagonals keep the same radius as cardinal directions.
        double len = Math.Sqrt(dx * dx + dy * dy);
        double r = b.Radius * _height; // radius as a fraction of the emulator height
        yield return new TouchPoint(id,
            Math.Clamp((int)(cx + dx / len * r), 0, _width - 1),
            Math.Clamp((int)(cy + dy / len * r), 0, _height - 1), true);
    }

    private int ToX(double x) => Math.Clamp((int)(x * _width), 0, _width - 1);
    private int ToY(double y) => Math.Clamp((int)(y * _height), 0, _height - 1);
    /// <summary>
    /// An unbound direction is null and counts as released.
    /// </summary>
    private int Axis(string key) => key is not null && _held.Contains(key) ? 1 : 0;
}
