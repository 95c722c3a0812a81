using System.Diagnostics;

namespace Dravitix;

/// <summary>Moves an existing install from the old Dravitix folders to Aircade's. Without that a user
/// updating the app would find an empty emulator list, keymaps and logins everywhere at once.</summary>
public static class LegacyMigration
{
    public const string OldName = "Dravitix", NewName = "Aircade";

    /// <summary>Data folder of the emulators. Renaming it breaks an engine that is still running
    /// from it, so it only moves when none is. Returns the folder to use - the new one once it
    /// exists, the old one until it can move safely.</summary>
    public static string PrepareDataFolder(string parent, Func<string, bool>? engineRunning = null)
    {
        // The folder named OldName sits beside the new one under the same parent.
        var old = Path.Combine(parent, OldName);
        var fresh = Path.Combine(parent, NewName);
        // An existing new folder wins even if the old one remains, so a move is never retried over
        // existing data.
        if (Directory.Exists(fresh) || !Directory.Exists(old)) return fresh;
        // With no check supplied, systems other than Windows keep using the old folder.
        if (engineRunning is null && !OperatingSystem.IsWindows()) return old;   // only Windows runs VMs

        // Once the folder has moved, the paths in the emulator settings move with it.
        if ((engineRunning ?? EngineRunning)(old)) return old;   // engine may still write logs
        // A failed rename keeps the old folder so the app still finds its data and retries next
        // start.
        return MoveDataFolder(old, fresh) ? fresh : old;
    }

    /// <summary>User data folder (keymaps and the like) under the given parent.
    /// Returns which folder to read and write from.</summary>
    public static string PrepareUserFolder(string parent, bool? onWindows = null)
    {
        var old = Path.Combine(parent, OldName);
        var fresh = Path.Combine(parent, NewName);
        if (Directory.Exists(fresh) || !Directory.Exists(old)) return fresh;
        // On other systems the app keeps working in the old folder.
        if (!(onWindows ?? OperatingSystem.IsWindows())) return old;
        return MoveFolder(old, fresh) ? fresh : old;
    }

    /// <summary>Renames the folder and rewrites its absolute paths where that is safe.
    /// Returns false if the rename could not be done; the next start then retries.</summary>
    public static bool MoveDataFolder(string old, string fresh)
    {
        // Paths are rewritten only after a successful rename, so a failed move leaves files
        // pointing at the folder that still exists.
        if (!MoveFolder(old, fresh)) return false;

        // Configurations record their paths. They point at the folders that were used then;
        // a file that records this exact folder gets the new one, anything relative stays.
        var avdDir = Path.Combine(fresh, "avd");
        // With no avd folder the rename alone counts as success.
        if (!Directory.Exists(avdDir)) return true;
        foreach (var ini in Directory.GetFiles(avdDir, "*.ini"))
        {
            try
            {
                var text = File.ReadAllText(ini);
                var rewritten = RewritePaths(text, old, fresh);
                // Files are written only when something changed, keeping their timestamps
                // otherwise.
                if (rewritten != text) File.WriteAllText(ini, rewritten);
            }
            catch (IOException) { /* leave an unreadable file; it may have its own reason */ }
            catch (UnauthorizedAccessException) { }
        }
        return true;
    }

    /// <summary>Replaces the folder an emulator configuration refers to. Only lines whose value is that
    /// folder or something below it change, and the rest of each line is kept exactly as written.</summary>
    public static string RewritePaths(string text, string old, string fresh)
    {
        var lines = text.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            var cut = lines[i].IndexOf('=');
            // Only key=value lines can hold a path.
            if (cut < 0) continue;   // a continuation line or a blank one

            // Keep a line ending rather than stripping it, so unrelated lines keep their line ending.
            var value = lines[i][(cut + 1)..];
            // The \r is kept in value and copied back after the new prefix, so CRLF files stay
            // CRLF.
            var trimmed = value.TrimEnd('\r');
            // A separator must follow the old path, so a sibling such as "DravitixX" is not treated as
            // being below it.
            if (trimmed.Equals(old, StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith(old + "\\", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith(old + "/", StringComparison.OrdinalIgnoreCase))
                lines[i] = lines[i][..(cut + 1)] + fresh + value[old.Length..];
        }
        return string.Join('\n', lines);
    }

    /// <summary>Renames the folder if it still has the old name and the new one is free.
    /// Returns whether the rename was done.</summary>
    public static bool MoveFolder(string old, string fresh)
    {
        // Refuses when the target exists so no data is merged or overwritten.
        if (!Directory.Exists(old) || Directory.Exists(fresh)) return false;
        try { Directory.Move(old, fresh); return true; }
        catch (IOException) { return false; }                 // e.g. a file in it is still in use
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>Whether an emulator is running in this folder, read from the markers the engine writes
    /// while it runs (<c>avd/running/pid_*.ini</c> in the temp folder, holding the options with the data
    /// folder it was started with). A marker whose process no longer runs is ignored.</summary>
    private static bool EngineRunning(string folder)
    {
        // Both temp locations are checked because they can differ; Distinct avoids reading one
        // folder twice when they match.
        var folders = new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp", "avd", "running"),
                              Path.Combine(Path.GetTempPath(), "avd", "running") }
            .Where(Directory.Exists).Distinct();
        foreach (var dir in folders)
            foreach (var marker in Directory.GetFiles(dir, "pid_*.ini"))
            {
                string text;
                try { text = File.ReadAllText(marker); }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }
                // A plain text search; a marker that mentions the folder anywhere counts.
                if (!text.Contains(folder, StringComparison.OrdinalIgnoreCase)) continue;

                // The pid comes from the file name, e.g. pid_1234.ini gives 1234; other names are
                // skipped.
                if (!int.TryParse(Path.GetFileNameWithoutExtension(marker)["pid_".Length..], out var pid)) continue;
                try
                {
                    using var process = Process.GetProcessById(pid);
                    // A pid reused by another live process still counts as running, which only
                    // delays the move.
                    if (!process.HasExited) return true;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                catch (ArgumentException) { /* nothing with that pid: marker left behind */ }
            }
        return false;
    }
}
