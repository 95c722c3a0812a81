using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace Dravitix;

/// <summary>App update machinery.</summary>
public static class Updater
{
    /// <summary>The download page, and the fallback when the in-app updater cannot act.</summary>
    public const string Page = "https://melletia.app/aircade";

    /// <summary>Where a release is announced.</summary>
    public static readonly Uri Feed =
        new("https://melletia.app/aircade/download/Aircade-latest.json");

    /// <summary>
    /// Lets feed keys such as version bind to the record's PascalCase properties.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>The running version, in three parts. The QA override lets a build report another
    /// version to try the updater.</summary>
    public static string Current =>
        Environment.GetEnvironmentVariable("AIRCADE_QA_VERSION")
        ?? System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0";

    /// <summary>True when <paramref name="remote"/> beats <paramref name="local"/>.</summary>
    public static bool IsNewer(string remote, string local) => CompatRules.CompareVersions(remote, local) > 0;

    public static ReleaseInfo? Parse(string json)
    {
        // Malformed JSON yields null, the same as having no offer.
        try { return JsonSerializer.Deserialize<ReleaseInfo>(json, Json); }
        catch (JsonException) { return null; }
    }

    /// <summary>The offer, if there is a newer build for this platform. Null when there is not,
    /// when the check fails, or when the feed names no Windows build.</summary>
    public static async Task<ReleaseInfo?> CheckAsync(string? current = null)
    {
        try
        {
            // An expired timeout surfaces as TaskCanceledException, caught below.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            // The feed is a static file; a stale cache would hide a release.
            http.DefaultRequestHeaders.CacheControl = new() { NoCache = true };
            var info = Parse(await http.GetStringAsync(Feed));
            // A feed that fails to parse, or names no Windows asset, offers nothing even when its
            // version is newer.
            return info?.Windows is { } && IsNewer(info.Version, current ?? Current) ? info : null;
        }
        catch (HttpRequestException) { return null; }
        catch (TaskCanceledException) { return null; }
    }

    private static string DeclinedFile => Path.Combine(Engine.DataDir, "update-declined.txt");

    /// <summary>False when this exact version was declined before. Without it the prompt fires
    /// on every launch of a user who said no.</summary>
    public static bool ShouldPrompt(ReleaseInfo info, string? file = null)
    {
        // Prompts again for any content other than this exact trimmed version, including an older
        // declined one; a read failure prompts too.
        try { return !File.Exists(file ?? DeclinedFile) || File.ReadAllText(file ?? DeclinedFile).Trim() != info.Version; }
        catch (IOException) { return true; }
    }

    public static void Decline(ReleaseInfo info, string? file = null)
    {
        // A failed write is dropped; the only cost is being asked again next launch.
        try { File.WriteAllText(file ?? DeclinedFile, info.Version); } catch (IOException) { }
    }

    /// <summary>Whether the running copy can replace itself: the folder it runs from must be
    /// writable.</summary>
    public static bool CanWrite(string folder)
    {
        try
        {
            // A fresh GUID name avoids overwriting an existing file or colliding with another
            // probe.
            var probe = Path.Combine(folder, $".update-probe-{Guid.NewGuid():N}");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Download, verify and unpack a release. Nothing has been installed when this
    /// returns: that is <see cref="Launch"/>'s job, and it happens after the running process
    /// has gone.
    /// Throws on transport failure and on a checksum mismatch.</summary>
    public static async Task<string> PrepareAsync(ReleaseInfo info)
    {
        var asset = info.Windows ?? throw new InvalidOperationException(L.T("Windows 판이 없습니다."));
        // Each call gets its own uniquely named folder, which Launch later finds by this prefix.
        var work = Directory.CreateTempSubdirectory("aircade-update-").FullName;
        var zip = Path.Combine(work, "Aircade.zip");
        using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(20) })
        await using (var source = await http.GetStreamAsync(asset.Url))
        await using (var target = File.Create(zip))
            await source.CopyToAsync(target);
        // Sha256 yields lowercase hex, so the comparison ignores case in the feed's value.
        if (!Sha256(zip).Equals(asset.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(L.T("받은 파일이 손상되었습니다."));
        var dir = Path.Combine(work, "new");
        ZipFile.ExtractToDirectory(zip, dir);
        // Anchor on the exe, not the archive root, or the swap copies the wrong folder.
        return Path.GetDirectoryName(
                   Directory.GetFiles(dir, "Aircade.exe", SearchOption.AllDirectories).FirstOrDefault())
               ?? throw new InvalidDataException(L.T("받은 파일에 Aircade.exe 가 없습니다."));
    }

    public static string Sha256(string file)
    {
        using var stream = File.OpenRead(file);
        // Lowercase hex, 64 characters for the 32-byte digest.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>The batch that waits for this process to go, copies the downloaded folder over
    /// the install, and starts the new copy. Windows cannot rewrite a running executable, so the
    /// writer must be gone first.</summary>
    public static string Script(string fresh, string install, int pid, string work) => string.Join("\r\n",
        "@echo off",
        // cmd reads the lines after this one as UTF-8, as Launch writes them, so a path with
        // non-ASCII characters such as a Korean user name stays intact.
        "chcp 65001 >nul",
        ":wait",
        $"tasklist /FI \"PID eq {pid}\" 2>nul | find \"{pid}\" >nul && (timeout /t 1 /nobreak >nul & goto wait)",
        // Retry, not abort: an A/V scan or an indexer may hold a DLL for a few seconds after the
        // parent exits, and an install left half-copied is a worse end than a brief wait.
        $"robocopy \"{fresh}\" \"{install}\" /E /R:5 /W:1 /NFL /NDL /NJH /NJS >nul",
        "start \"\" \"" + install.TrimEnd('\\') + "\\Aircade.exe" + "\"",
        string.IsNullOrEmpty(work) ? "" : "rmdir /s /q \"" + work + "\"") + "\r\n";

    public static void Launch(string fresh, string install)
    {
        // <work>/new is the folder to copy and must outlive this process, so the script is too.
        // PrepareAsync picks its own suffix, so the parent is found by prefix; stopping the march
        // at the filesystem root would remove it.
        var work = Path.GetDirectoryName(fresh);
        // Climbs from the parent of the prepared folder until one carries the aircade-update- prefix.
        // GetDirectoryName returns null past the root, so no match leaves work null and the script
        // deletes nothing.
        while (!string.IsNullOrEmpty(work) && !Path.GetFileName(work).StartsWith("aircade-update-", StringComparison.Ordinal))
            work = Path.GetDirectoryName(work);
        // The script sits in the temp root, not inside the work folder, so its final rmdir does
        // not delete the batch file cmd is still reading.
        var script = Path.Combine(Path.GetTempPath(), $"aircade-update-{Guid.NewGuid():N}.cmd");
        File.WriteAllText(script, Script(fresh, install, Environment.ProcessId, work ?? ""), new System.Text.UTF8Encoding(false));
        Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + script + "\"")
        { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
    }
}
