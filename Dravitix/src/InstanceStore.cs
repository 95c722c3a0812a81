using System.Text.Json;

namespace Dravitix;

/// <summary>여러 에뮬레이터의 목록과 경로를 한곳에 맡는다.
/// 기기 하나는 AVD 홈의 .ini와 .avd 폴더로 표현되고, 이 파일이 ID와 표시 이름을 잇는다.</summary>
public sealed class InstanceStore
{
    /// <summary>복제 때 복사에서 빼는 실행 흔적.</summary>
    private static readonly HashSet<string> Leftovers = new(StringComparer.OrdinalIgnoreCase)
    {
        "hardware-qemu.ini", "bootcompleted.ini", "emu-launch-params.txt", "read-snapshot.txt", "tmpAdbCmds",
    };

    private readonly string dir;

    public InstanceStore(string dataDir)
    {
        dir = dataDir;
    }

    public string DataDir => dir;

    public string AvdHome => Path.Combine(dir, "avd");

    private string ListFile => Path.Combine(dir, "instances.json");

    public string AvdDir(string id) => Path.Combine(AvdHome, id + ".avd");

    private string AvdIni(string id) => Path.Combine(AvdHome, id + ".ini");

    /// <summary>목록. 기본 기기(dravitix)는 늘 맨 앞에 있고, 파일이 없으면 그것 하나뿐이다.</summary>
    public List<InstanceRecord> Load()
    {
        List<InstanceRecord> all;
        try
        {
            // A missing, unreadable or malformed list file is treated as empty, so the result is
            // still the default device alone.
            all = JsonSerializer.Deserialize<List<InstanceRecord>>(File.ReadAllText(ListFile)) ?? [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            all = [];
        }

        // The default device keeps a saved name if it has one, but its record is always rebuilt
        // and put first; duplicates of it in the file are dropped.
        var defaultName = all.FirstOrDefault(r => r.Id == Instance.DefaultId)?.Name ?? L.T("기본");
        // Records whose Id fails Instance.IsValidId are silently dropped here, and the next Save
        // writes the list without them.
        return [new InstanceRecord(Instance.DefaultId, defaultName), .. all.Where(r => r.Id != Instance.DefaultId && Instance.IsValidId(r.Id))];
    }

    private void Save(List<InstanceRecord> records)
    {
        Directory.CreateDirectory(dir);
        // Writing to a temp file and then moving it over the list means a crash mid-write leaves
        // the old list intact rather than a truncated one.
        var tmp = ListFile + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(records, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, ListFile, overwrite: true);
    }

    public string NameOf(string id) => Load().FirstOrDefault(r => r.Id == id)?.Name ?? id;

    public bool Contains(string id) => Load().Any(r => r.Id == id);

    public string NextId()
    {
        var taken = Load().Select(r => r.Id).ToHashSet();
        var n = 2;
        // An Id is skipped if a leftover .avd folder exists for it even without a record, so a new
        // device never adopts stray data. Numbering starts at 2, for example dravitix-2, dravitix-3.
        while (taken.Contains($"dravitix-{n}") || Directory.Exists(AvdDir($"dravitix-{n}")))
        {
            n++;
        }

        return $"dravitix-{n}";
    }

    public string UniqueName(string name)
    {
        var taken = Load().Select(r => r.Name).ToHashSet();
        if (!taken.Contains(name))
        {
            return name;
        }

        var n = 2;
        // For example, "Pixel" with "Pixel" and "Pixel 2" taken yields "Pixel 3". Only names in
        // the list count, so renames elsewhere can still make duplicates.
        while (taken.Contains($"{name} {n}"))
        {
            n++;
        }

        return $"{name} {n}";
    }

    private static string CleanName(string name)
    {
        var trimmed = name.Trim();
        // Whitespace-only names count as empty and throw.
        return trimmed.Length > 0 ? trimmed : throw new InvalidOperationException(L.T("이름을 입력해 주세요."));
    }

    /// <summary>이미 있는 이름이면 뒤에 " 2"처럼 번호를 붙인다. 빈 이름은 예외.</summary>
    public InstanceRecord Add(string name)
    {
        var record = new InstanceRecord(NextId(), UniqueName(CleanName(name)));
        // Only the list is written; the .avd folder is created later, when the device is first
        // started.
        Save([.. Load(), record]);
        return record;
    }

    public void Rename(string id, string name)
    {
        var clean = CleanName(name);
        var all = Load();
        var index = all.FindIndex(r => r.Id == id);
        if (index < 0)
        {
            throw new InvalidOperationException(L.T("기기를 찾을 수 없습니다."));
        }

        // Rename does not check uniqueness, so two devices may end up with the same display name.
        all[index] = all[index] with { Name = clean };
        Save(all);
    }

    /// <summary>기본 기기이거나 없는 ID는 예외.</summary>
    public void Remove(string id)
    {
        if (id == Instance.DefaultId)
        {
            throw new InvalidOperationException(L.T("기본 기기는 지울 수 없습니다."));
        }

        if (!Contains(id))
        {
            throw new InvalidOperationException(L.T("기기를 찾을 수 없습니다."));
        }

        // The record is removed before any files are deleted, so a failure below leaves orphan
        // files but no dangling record.
        Save(Load().Where(r => r.Id != id).ToList());

        foreach (var file in new[]
        {
            AvdIni(id),
            Path.Combine(dir, "engine" + Instance.FileSuffix(id) + ".log"),
            SettingsStore.PathFor(id, dir),
            FileLock.PathFor(id, dir),
            FileLock.PidPath(FileLock.PathFor(id, dir)),
        })
        {
            // Each side file is deleted on its own; locked or missing files are skipped so the
            // rest still go.
            try { File.Delete(file); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }

        if (Directory.Exists(AvdDir(id)))
        {
            // This throws if a running engine still holds files in the folder, after the record is
            // already gone.
            Directory.Delete(AvdDir(id), recursive: true);
        }
    }

    /// <summary>실행 흔적(<see cref="Leftovers"/>)과 잠금 파일은 복제에 넘기지 않는다.</summary>
    public InstanceRecord Clone(string sourceId, string name)
    {
        var clean = CleanName(name);
        if (!Contains(sourceId))
        {
            throw new InvalidOperationException(L.T("기기를 찾을 수 없습니다."));
        }

        var src = AvdDir(sourceId);
        // config.ini only appears after a first start, so an unstarted device has nothing to copy.
        if (!File.Exists(Path.Combine(src, "config.ini")))
        {
            throw new InvalidOperationException(L.T("한 번도 켜지 않은 기기는 복제할 수 없습니다. 새 기기로 만들어 주세요."));
        }

        var newId = NextId();
        // The copy goes to a dot-prefixed staging folder so a half-finished clone never sits under
        // a real device path. Leftover staging from an earlier failed run is wiped first.
        var staging = Path.Combine(AvdHome, "." + newId + ".cloning");
        if (Directory.Exists(staging))
        {
            Directory.Delete(staging, recursive: true);
        }

        try
        {
            CopyDevice(src, staging);
            var configPath = Path.Combine(staging, "config.ini");
            File.WriteAllText(configPath, RenamedConfig(File.ReadAllText(configPath), newId, clean));

            // 폴더를 먼저 옮기고 .ini를 쓴다.
            Directory.Move(staging, AvdDir(newId));
            File.WriteAllText(AvdIni(newId), $"avd.ini.encoding=UTF-8\npath={AvdDir(newId)}\ntarget={Engine.ImageTarget}\n");
            // The device settings go along, or the first start rebuilds the clone from the standard profile.
            new SettingsStore(SettingsStore.PathFor(newId, dir)).Save(new SettingsStore(SettingsStore.PathFor(sourceId, dir)).Load());

            // The name is made unique only now, after copying, against the list as it stands at
            // this point.
            var record = new InstanceRecord(newId, UniqueName(clean));
            Save([.. Load(), record]);
            return record;
        }
        catch
        {
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, recursive: true);
            }

            // Once the folder has moved, NextId made sure it is this clone's own, so it goes with
            // its .ini and settings and no unrecorded device stays behind.
            if (Directory.Exists(AvdDir(newId)))
            {
                Directory.Delete(AvdDir(newId), recursive: true);
                File.Delete(AvdIni(newId));
                File.Delete(SettingsStore.PathFor(newId, dir));
            }

            throw;
        }
    }

    private static void CopyDevice(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var file in Directory.GetFiles(source))
        {
            var name = Path.GetFileName(file);
            // Folders ending in .lock are skipped as well as files, because the engine may keep
            // lock directories that must not carry over to the clone.
            if (Leftovers.Contains(name) || name.EndsWith(".lock", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            File.Copy(file, Path.Combine(target, name));
        }

        foreach (var folder in Directory.GetDirectories(source))
        {
            var name = Path.GetFileName(folder);
            if (Leftovers.Contains(name) || name.EndsWith(".lock", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            CopyDevice(folder, Path.Combine(target, name));
        }
    }

    /// <summary>config.ini의 AvdId와 표시 이름을 새 값으로 바꾼다.</summary>
    public static string RenamedConfig(string text, string id, string name)
    {
        // Newlines in the name would split the ini line, so they become spaces.
        var display = name.Replace('\n', ' ').Replace('\r', ' ');
        // Empty lines are dropped and CRLF is normalized to LF, so the output always uses LF with
        // one trailing newline.
        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.TrimEnd('\r'))
            .Select(line => line.StartsWith("AvdId=") ? "AvdId=" + id
                : line.StartsWith("avd.ini.displayname=") ? "avd.ini.displayname=" + display
                : line);
        return string.Join("\n", lines) + "\n";
    }

    /// <summary>이 기기만의 데이터(.avd 폴더) 크기. 매번 폴더를 모두 걸으므로 자주 부르지 않는다.</summary>
    public long DiskBytes(string id)
    {
        var avd = AvdDir(id);
        if (!Directory.Exists(avd))
        {
            return 0;
        }

        try
        {
            // Any unreadable entry makes the whole total 0, not a partial sum.
            return new DirectoryInfo(avd).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>.qcow2 디스크 중 하나라도 독점으로 열 수 없으면 쓰는 중으로 본다.</summary>
    public bool IsDiskInUse(string id)
    {
        var avd = AvdDir(id);
        if (!Directory.Exists(avd))
        {
            return false;
        }

        foreach (var disk in Directory.GetFiles(avd, "*.qcow2"))
        {
            try
            {
                // Only top-level .qcow2 files are checked; opening with FileShare.None fails while
                // the engine keeps one open.
                using var _ = new FileStream(disk, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) { return true; }
            catch (UnauthorizedAccessException) { return true; }
        }

        return false;
    }
}
