using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dravitix;

/// <summary>
/// Everything Settings controls: the device size, the graphics mode and host features.
/// </summary>
public sealed record EngineSettings(DeviceProfile Device, GraphicsMode Graphics, bool PublicDns,
    bool Camera = false, bool Microphone = false,
    bool NativeTextures = false, bool PreferDedicatedGpu = false);

/// <summary>
/// The settings file for one instance. Each emulator keeps its own settings, and a
/// trial on one instance must not be able to roll back what another instance changed.
/// </summary>
public sealed class SettingsStore
{
    private readonly string path;
    /// <summary>
    /// Enums are stored as their names, so renaming an enum member makes older files fail to parse
    /// and load as defaults.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static SettingsStore Default { get; } = new(System.IO.Path.Combine(Engine.DataDir, "settings.json"));

    /// <summary>The file an instance uses. <c>dravitix</c> keeps the original name.</summary>
    public static string PathFor(string id, string dataDir) =>
        System.IO.Path.Combine(dataDir, id == Instance.DefaultId ? "settings.json" : $"settings-{id}.json");

    public static SettingsStore ForInstance(string id) =>
        id == Instance.DefaultId ? Default : new SettingsStore(PathFor(id, Engine.DataDir));

    /// <summary>
    /// This is resolved once and then cached, so a later change to Instance.CurrentId does not
    /// switch this store.
    /// </summary>
    private static SettingsStore? _current;

    /// <summary>
    /// The store of <see cref="Instance.CurrentId"/>, created on first use.
    /// </summary>
    public static SettingsStore Current => _current ?? (_current = ForInstance(Instance.CurrentId));

    public SettingsStore(string path) { this.path = path; }

    public EngineSettings Load(HostLimits? limits = null)
    {
        limits ??= HostLimits.Current;
        // The device is clamped again on every load, so a file written on a bigger host still
        // yields a valid profile here.
        var current = Read().Current;
        if (current is null)
            return new EngineSettings(DeviceProfile.Standard(limits), GraphicsMode.Automatic, false);
        return current with { Device = current.Device.Validated(limits) };
    }

    /// <summary>
    /// Every setter reads the whole file and writes it back with one field replaced, so all other
    /// fields survive.
    /// </summary>
    public void Save(EngineSettings settings) => Write(Read() with { Current = settings });

    public string? PendingLocale
    {
        get => Read().PendingLocale;
        set => Write(Read() with { PendingLocale = value });
    }

    /// <summary>The last window position/size, so it reopens there.</summary>
    public double[]? WindowBounds
    {
        // Only the default instance falls back to the value in the app preferences.
        get => Read().WindowBounds ?? (this == Default ? App.WindowBounds : null);
        set => Write(Read() with { WindowBounds = value });
    }

    /// <summary>The remembered location.</summary>
    public GeoPoint? Location
    {
        get => Read().Location ?? (this == Default ? App.Location : null);
        set => Write(Read() with { Location = value });
    }

    public AppPreferences App
    {
        get => Read().App ?? new AppPreferences();
        set => Write(Read() with { App = value });
    }

    public HotkeyTable Hotkeys
    {
        get => new(Read().Hotkeys);
        set => Write(Read() with { Hotkeys = value.Custom });
    }

    /// <summary>
    /// Set by "reset data" in Settings; the actual deletion happens on the next launch.
    /// </summary>
    public bool WipeOnNextStart
    {
        get => Read().WipeOnNextStart;
        set => Write(Read() with { WipeOnNextStart = value });
    }

    /// <summary>The partition size to create it at, applied on the next launch.</summary>
    public int StorageGB
    {
        get => Read().StorageGB;
        set => Write(Read() with { StorageGB = value });
    }

    // --- Trial state -------------------------------------------------------
    // Settings changed from the Settings screen run as a trial first. Confirmed = kept;
    // launched but never confirmed = auto-rollback. "Previous" is the pre-change value to return to.

    public bool TrialActive => Read().TrialState != null;

    /// <summary>
    /// Previous is the clamped value from Load, not the raw stored value, and is null-free even
    /// when the file had no settings.
    /// </summary>
    public void BeginTrial(EngineSettings next) =>
        Write(Read() with { Previous = Load(), Current = next, TrialState = "pending" });

    /// <summary>Called when the emulator is launching. Returns true if it rolled back.</summary>
    public bool BeginLaunch()
    {
        var c = Read();
        // A trial that is already started means the last launch never confirmed it, so the old
        // settings come back.
        if (c.TrialState == "started") return Rollback();    // launched twice without confirm
        if (c.TrialState == "pending") Write(c with { TrialState = "started" });
        return false;
    }

    public void ConfirmTrial()
    {
        if (TrialActive) Write(Read() with { Previous = null, TrialState = null });
    }

    /// <summary>
    /// Puts a started trial back to pending, so <see cref="BeginLaunch"/> takes over at the next launch.
    /// </summary>
    public void SuspendTrial()
    {
        var c = Read();
        if (c.TrialState == "started")
            Write(c with { TrialState = "pending" });
    }

    /// <summary>Rolls back to the previous settings. Returns true if a rollback was actually performed.</summary>
    public bool Rollback()
    {
        var c = Read();
        if (c.TrialState is null) return false;
        // With no Previous recorded, the current settings are kept and only the trial state is
        // cleared.
        Write(c with { Current = c.Previous ?? c.Current, Previous = null, TrialState = null });
        return true;
    }

    /// <summary>
    /// The whole file, tolerating a missing or unreadable one. Every field has a default,
    /// so a file written before a field existed still loads.
    /// </summary>
    private sealed record Contents(EngineSettings? Current = null, EngineSettings? Previous = null, string? TrialState = null,
        string? PendingLocale = null, AppPreferences? App = null,
        Dictionary<string, Hotkey>? Hotkeys = null, bool WipeOnNextStart = false, GeoPoint? Location = null, double[]? WindowBounds = null, int StorageGB = 0);

    private Contents Read()
    {
        try
        {
            // A file containing the JSON literal null deserializes to null and is treated like a
            // missing file.
            return JsonSerializer.Deserialize<Contents>(System.IO.File.ReadAllText(path), Json)
                   ?? new Contents();
        }
        catch (System.IO.IOException)
        {
            // A missing file lands here, because FileNotFoundException and
            // DirectoryNotFoundException are IOExceptions.
            return new Contents();
        }
        catch (UnauthorizedAccessException)
        {
            return new Contents();
        }
        catch (JsonException)
        {
            return new Contents();
        }
    }

    private void Write(Contents contents)
    {
        // The directory may not exist on first write.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // The process id keeps two processes from writing the same temp file at once.
        var tmp = $"{path}.{Environment.ProcessId}.tmp";
        System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(contents, Json));
        // Replacing the file by a move means a reader sees either the old or the new file, never a
        // half-written one.
        System.IO.File.Move(tmp, path, overwrite: true);
    }
}
