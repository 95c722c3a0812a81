using System;
using System.Globalization;
using System.Text.Json;

namespace Dravitix;

/// <summary>A geographic position: latitude and longitude, in degrees.</summary>
public sealed record GeoPoint(double Latitude, double Longitude)
{
    /// <summary>
    /// Parses "41.40868, 2.164308" — a period for the decimal and a comma or space before the
    /// longitude.
    /// <c>null</c> when the text does not contain a position.
    /// </summary>
    public static GeoPoint? Parse(string text)
    {
        // Commas and spaces both separate the fields and empty entries are dropped. "41.4, 2.1"
        // gives two fields, and a comma can never be a decimal separator.
        var parts = text.Split([',', ' '], StringSplitOptions.RemoveEmptyEntries);
        // Anything other than exactly two numbers is rejected, as is a latitude beyond ±90 or a
        // longitude beyond ±180.
        if (parts.Length != 2
            || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
            || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon)
            || Math.Abs(lat) > 90 || Math.Abs(lon) > 180)
            return null;
        return new GeoPoint(lat, lon);
    }

    /// <summary>
    /// Invariant culture writes a period for the decimal, so the text parses back through Parse in
    /// any locale.
    /// </summary>
    public string Text => string.Create(CultureInfo.InvariantCulture, $"{Latitude}, {Longitude}");
}

/// <summary>Options — saved to a file.</summary>
public sealed record AppPreferences
{
    /// <summary>Empty = the Desktop folder, <see cref="EffectiveSaveFolder"/>.</summary>
    public string? SaveFolder { get; init; }

    /// <summary>
    /// The language — <c>null</c> = Windows language (the default).
    /// "es" = Spanish, "en" = English. Applied at the next start.
    /// </summary>
    public string? Language { get; init; }

    /// <summary>Show the frames per second.</summary>
    public bool ShowFps { get; init; }

    /// <summary>On top of the other program windows.</summary>
    public bool AlwaysOnTop { get; init; }

    /// <summary>
    /// Heavily slow down Android on a hidden window — Android keeps drawing with
    /// no one watching.
    /// </summary>
    public bool PowerSave { get; init; } = true;

    /// <summary>FPS limit: 0 = no limit, otherwise 1-60.</summary>
    public int FrameLimit { get; init; }

    /// <summary>Cursor style over the mirrored screen. Locking lives on the Control menu.</summary>
    public CursorStyle Cursor { get; init; }

    /// <summary>Mouse sensitivity while looking around (first person): 0.5× - 2×</summary>
    public double LookSensitivity { get; init; } = 1.0;

    /// <summary>A dot in the middle of the screen while the cursor is locked.</summary>
    public bool ShowCrosshair { get; init; }

    /// <summary>Draw the keyboard mapping over the mirrored screen.</summary>
    public bool ShowKeys { get; init; }

    /// <summary>Opacity of the drawn keys: 0.25-1.</summary>
    public double KeyOpacity { get; init; } = 0.6;

    /// <summary>Android's own settings.</summary>
    public bool TouchSound { get; init; } = true;
    /// <summary>
    /// These three are not applied by the program itself. They travel to Android together through
    /// Display.
    /// </summary>
    public bool HideNavigationBar { get; init; }
    public bool NotificationPopups { get; init; } = true;

    /// <summary>The locked window size.</summary>
    public bool LockWindowSize { get; init; }

    /// <summary>Ask before quitting.</summary>
    public bool ConfirmQuit { get; init; } = true;

    /// <summary>Columns in Window ▸ Arrange.</summary>
    public int ArrangeColumns { get; init; }

    /// <summary>Android's own settings, bundled.</summary>
    public AndroidDisplayPrefs Display =>
        new(TouchSound, HideNavigationBar, NotificationPopups);

    /// <summary>Simulated location: where Android reports the position when the GPS is turned on.</summary>
    public GeoPoint? Location { get; init; }

    /// <summary>Window position and size when the program was closed: X, Y, width, height (<c>null</c> = default).</summary>
    public double[]? WindowBounds { get; init; }

    /// <summary>
    /// Compatibility rules the user dismissed ("do not ask again") — by their id.
    /// Per rule, not a flag: a rule added in a later version must still get a chance.
    /// </summary>
    public string[] DismissedCompatRules { get; init; } = [];

    /// <summary>
    /// The folder when <see cref="SaveFolder"/> is empty: the Desktop folder itself.
    /// </summary>
    public string EffectiveSaveFolder => string.IsNullOrEmpty(SaveFolder)
        ? Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
        : SaveFolder;
}
