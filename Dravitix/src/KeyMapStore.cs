using System.Text.Json;

namespace Dravitix;

/// <summary>Key mapping profiles per app. The built-in profile falls back to a bundled preset.</summary>
public sealed class KeyMapStore
{
    /// <summary>
    /// This string is both the saved profile name and the lookup key for translated text, so
    /// changing it orphans existing .active files and translations.
    /// </summary>
    public const string DefaultProfile = "기본";

    private readonly string _user, _preset;

    public KeyMapStore(string userDir, string presetDir)
        => (_user, _preset) = (userDir, presetDir);

    /// <summary>The built-in profile displayed in the current app language; saved data is unchanged.</summary>
    public static string DisplayName(string profile) => profile == DefaultProfile ? L.T(DefaultProfile) : profile;

    /// <summary>Own profiles get an @ suffix after the package name. The default keeps its name.</summary>
    private static string FileName(string package, string profile) =>
        profile == DefaultProfile ? $"{package}.json" : $"{package}@{profile}.json";

    /// <summary>Records the active profile per package.</summary>
    private string ActiveFile(string package) => Path.Combine(_user, package + ".active");

    /// <summary>Removes characters that break file names, and returns null for an empty name.</summary>
    public static string? CleanName(string name)
    {
        // Dots and @ are removed as well, since @ separates package from profile and a dot would
        // make GetFileNameWithoutExtension cut the name short.
        var s = new string(name.Where(c => !@"/\:@.*?""<>|".Contains(c) && !char.IsControl(c)).ToArray()).Trim();
        return s.Length == 0 ? null : s;
    }

    /// <summary>
    /// Lists the built-in profile first, then own profiles in ordinal order; the built-in one is
    /// listed even when no file exists for it.
    /// </summary>
    public IReadOnlyList<string> Profiles(string package)
    {
        var found = new List<string>();
        if (Directory.Exists(_user))
        {
            var prefix = package + "@";
            // The pattern only matches @ files, so the default's own file is never listed twice.
            foreach (var f in Directory.GetFiles(_user, prefix + "*.json"))
                found.Add(Path.GetFileNameWithoutExtension(f)[prefix.Length..]);
        }
        found.Sort(StringComparer.Ordinal);
        return new[] { DefaultProfile }.Concat(found).ToArray();
    }

    /// <summary>The profile applied at startup. Unknown or deleted names fall back to the built-in profile.</summary>
    public string ActiveProfile(string package)
    {
        var file = ActiveFile(package);
        if (!File.Exists(file)) return DefaultProfile;
        var profile = File.ReadAllText(file).Trim();
        // The name is checked against the files on disk, so a profile deleted elsewhere falls back
        // rather than loading an empty map.
        return Profiles(package).Contains(profile) ? profile : DefaultProfile;
    }

    public void SetActive(string package, string profile)
    {
        Directory.CreateDirectory(_user);
        File.WriteAllText(ActiveFile(package), profile);
    }

    public KeyMap Load(string package) => Load(package, ActiveProfile(package));

    /// <summary>Reads a profile. The default falls back to the file bundled with the app.</summary>
    public KeyMap Load(string package, string profile)
    {
        // Only the default profile may come from the preset folder; the user copy is tried first
        // so a saved edit wins.
        var sources = profile == DefaultProfile ? new[] { _user, _preset } : new[] { _user };
        foreach (var dir in sources)
        {
            var file = Path.Combine(dir, FileName(package, profile));
            if (!File.Exists(file)) continue;
            try
            {
                return KeyMap.Parse(File.ReadAllText(file));
            }
            catch (Exception e) when (e is JsonException or IOException)
            {
                continue;   // falls through to the next source or to an empty map
            }
        }
        // With no readable file the result is an empty map for the package, never an exception.
        return new KeyMap { Package = package };
    }

    /// <summary>Saves a profile into the user folder. Built-in fallbacks are never overwritten.</summary>
    public void Save(KeyMap map, string profile = DefaultProfile)
    {
        Directory.CreateDirectory(_user);
        File.WriteAllText(Path.Combine(_user, FileName(map.Package, profile)), map.ToJson());
    }

    public void Delete(string package, string profile)
    {
        if (profile == DefaultProfile) return;
        // Checked before deleting, because afterwards ActiveProfile would no longer see this name.
        var active = ActiveProfile(package) == profile;
        File.Delete(Path.Combine(_user, FileName(package, profile)));
        if (active) SetActive(package, DefaultProfile);
    }

    /// <summary>Imports a saved keymap file as a new profile. Returns the profile name.</summary>
    public string Import(string path, string package)
    {
        var map = KeyMap.Parse(File.ReadAllText(path));
        map.Package = package;   // the file knows nothing about this app, so the package comes from here
        var profile = CleanName(Path.GetFileNameWithoutExtension(path)) ?? L.T("불러온 설정");
        var n = profile;
        // Adds " 2", " 3", … until the name is free, e.g. "race" becomes "race 2" when "race"
        // exists.
        for (var i = 2; Profiles(package).Contains(n); i++) n = $"{profile} {i}";
        Save(map, n);
        return n;
    }
}
