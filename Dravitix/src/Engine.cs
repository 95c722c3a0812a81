using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Dravitix;

/// <summary>
/// Controls the Android emulator. The rest of the app talks to Android through
/// this class; everything that shells out to adb or the emulator lives here.
/// </summary>
public static partial class Engine
{
  /// <summary>The folder the user's files live in.</summary>
  public static string UserFolder => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

  /// <summary>
  /// The folder is prepared once, when the type is first used. Every later path builds on that
  /// result.
  /// </summary>
  public static readonly string AppUserFolder =
    LegacyMigration.PrepareUserFolder(UserFolder);
  public static string SharedFolder => Path.Combine(AppUserFolder, L.T("공유"));
  public static string MediaFolder => Path.Combine(AppUserFolder, L.T("미디어"));

  private static async Task<string> AdbAllAsync(string serial, string[] args)
  {
    var info = new ProcessStartInfo(Path.Combine(SdkRoot, "platform-tools", Exe("adb")))
    {
      UseShellExecute = false,
      CreateNoWindow = true,
      RedirectStandardOutput = true,
      RedirectStandardError = true
    };
    info.ArgumentList.Add("-s");
    info.ArgumentList.Add(serial);
    foreach (var arg in args) info.ArgumentList.Add(arg);
    try
    {
      using var process = Process.Start(info);
      if (process is null) return "";
      // Reading stderr starts before stdout is awaited, so neither pipe can fill up and stall adb
      // while the other is being drained.
      var errors = process.StandardError.ReadToEndAsync();
      var output = await process.StandardOutput.ReadToEndAsync();
      var errorText = await errors;
      await process.WaitForExitAsync();
      // Both streams are joined, so a "Success" or "Failure" word is found whichever stream adb
      // wrote it to.
      return (output + "\n" + errorText).Trim();
    }
    catch (Win32Exception e) { return e.Message; }
  }

  /// <summary>Whether the device already has the package, so a click on Install can't duplicate an existing one.</summary>
  public static async Task<bool> IsPackageInstalledAsync(string serial, string package)
  {
    var output = await AdbAsync(serial, ["shell", "pm", "list", "packages", package]);
    // The pm filter matches substrings, so only an exact "package:" line counts. Otherwise a
    // package whose name merely contains this one would match.
    return output.Split('\n').Any(line => line.Trim() == "package:" + package);
  }

  /// <summary>Whether a file is something the emulator can run as an app.</summary>
  public static bool IsInstallable(string path) =>
    Path.GetExtension(path).ToLowerInvariant() is ".apk" or ".apks" or ".xapk";

  /// <summary>Installs an APK, or an APK inside an .apks/.xapk bundle. Returns the failure, or null on success.</summary>
  public static async Task<string?> InstallAsync(string serial, string path)
  {
    if (!Path.GetExtension(path).Equals(".apk", StringComparison.OrdinalIgnoreCase))
    {
      // .apks and .xapk are both zip files with the split APKs inside.
      var temp = Directory.CreateTempSubdirectory("dravitix-").FullName;
      try
      {
        try { await Task.Run(() => System.IO.Compression.ZipFile.ExtractToDirectory(path, temp)); }
        catch (InvalidDataException) { return L.T("압축을 풀지 못했습니다."); }
        var apks = Directory.GetFiles(temp, "*.apk", SearchOption.AllDirectories);
        // A bundle without any .apk inside is refused before adb runs.
        if (apks.Length is 0) return L.T("묶음 안에 APK 가 없습니다.");
        var output = await AdbAllAsync(serial, ["install-multiple", "-r", .. apks]);
        // Any "Success" in the output counts as installed. Anything else is mapped through
        // InstallFailure.
        return output.Contains("Success") ? null : InstallFailure(output);
      }
      finally { Directory.Delete(temp, true); }
    }
    var result = await AdbAllAsync(serial, ["install", "-r", path]);
    return result.Contains("Success") ? null : InstallFailure(result);
  }

  /// <summary>Turns an ``adb install`` failure line into something a person can act on.</summary>
  public static string InstallFailure(string output)
  {
    if (output.Contains("NO_MATCHING_ABIS")) return L.T("이 앱은 이 기기의 CPU 를 지원하지 않습니다.");
    if (output.Contains("INSUFFICIENT_STORAGE")) return L.T("저장 공간이 부족합니다.");
    if (output.Contains("UPDATE_INCOMPATIBLE")) return L.T("이미 설치된 앱과 서명이 다릅니다. 기존 앱을 지운 뒤 다시 설치해 주세요.");
    if (output.Contains("VERSION_DOWNGRADE")) return L.T("이미 더 새로운 버전이 설치되어 있습니다.");
    if (output.Contains("NOT_APK") || output.Contains("INVALID_APK")) return L.T("올바른 APK 파일이 아닙니다.");
    // When no known code is found, the last line mentioning a failure is returned, or a general
    // message when there is none.
    return output.Split('\n').LastOrDefault(l => l.Contains("Failure") || l.Contains("failed"))?.Trim()
           ?? L.T("알 수 없는 이유로 설치하지 못했습니다.");
  }

  /// <summary>Copies a file to the device's Downloads and asks the media scanner to list it.</summary>
  public static async Task<bool> PushDownloadAsync(string serial, string path)
  {
    var target = "/sdcard/Download/" + Path.GetFileName(path);
    var pushed = (await AdbAllAsync(serial, ["push", path, target])).Contains("pushed");
    // Each single quote becomes '\'' so the device shell sees the file path as one quoted word,
    // whatever the file name contains.
    if (pushed) await AdbAsync(serial, ["shell", "am broadcast -a android.intent.action.MEDIA_SCANNER_SCAN_FILE -d 'file://" + target.Replace("'", "'\\''") + "' >/dev/null"]);
    return pushed;
  }

  /// <summary>Tells rotations to the screen instead of the VM, so the app can draw them.</summary>
  public static Task SetRotatedAsync(string serial, bool rotated) => AdbAsync(serial, ["shell",
      rotated
        ? "wm fixed-to-user-rotation enabled; wm user-rotation lock 1"
        : "wm user-rotation lock 0; wm fixed-to-user-rotation default"]);

  /// <summary>Shakes the device by swinging the accelerometer back and forth, then puts back the reading it had.</summary>
  public static async Task ShakeAsync(string serial)
  {
    var current = (await AdbAsync(serial, ["emu", "sensor", "get", "acceleration"])).Split('\n')[0].Trim();
    // The reading is the last space-separated field of the first line. When there is no space, an
    // upright resting value stands in so there is something to restore.
    var original = current.Contains(' ') ? current[(current.LastIndexOf(' ') + 1)..] : "0:9.8:0";
    // The six readings swing the X axis between +18 and -18, 80 ms apart, with some Y in the
    // middle pair.
    foreach (var value in new[] { "18:0:9", "-18:0:9", "18:4:9", "-18:-4:9", "18:0:9", "-18:0:9" })
    {
      await AdbAsync(serial, ["emu", "sensor", "set", "acceleration", value]);
      await Task.Delay(80);
    }
    await AdbAsync(serial, ["emu", "sensor", "set", "acceleration", original]);
  }

  /// <summary>Whether the audio is muted, read out of dumpsys.</summary>
  public static bool ParseMuted(string dump)
  {
    var start = dump.IndexOf("STREAM_MUSIC:", StringComparison.Ordinal);
    if (start < 0) return false;
    // Only the first non-empty line after the STREAM_MUSIC marker is checked. When the marker is
    // missing, the result is "not muted".
    var lines = dump[(start + "STREAM_MUSIC:".Length)..].Split('\n', StringSplitOptions.RemoveEmptyEntries);
    return lines.Length > 0 && lines[0].Contains("Muted: true");
  }

  /// <summary>Sends the music keycode that toggles the mute, and reads back whether it worked.</summary>
  public static async Task<bool> ToggleMuteAsync(string serial)
  {
    await AdbAsync(serial, ["shell", "input keyevent 164"]);
    await Task.Delay(300);
    // The 300 ms pause gives the key event time to take effect before the state is read back.
    return ParseMuted(await AdbAsync(serial, ["shell", "dumpsys audio | grep -A1 'STREAM_MUSIC:' | head -2"]));
  }

  /// <summary>Sets the mute to an exact state, sending the keycode only when it isn't there yet, so the app's checkbox can follow the device.</summary>
  public static async Task<bool> SetMutedAsync(string serial, bool muted)
  {
    var current = ParseMuted(await AdbAsync(serial, ["shell", "dumpsys audio | grep -A1 'STREAM_MUSIC:' | head -2"]));
    // The keycode toggles, so it is sent only when the state differs. Otherwise the current state
    // is returned unchanged.
    return current == muted ? current : await ToggleMuteAsync(serial);
  }

  /// <summary>Flips airplane mode and returns the new state.</summary>
  public static async Task<bool> ToggleAirplaneAsync(string serial)
  {
    // Only an exact "1" counts as on. Empty or error output is taken as off, so the next call
    // enables airplane mode.
    var on = await AdbAsync(serial, ["shell", "settings get global airplane_mode_on"]) == "1";
    await AdbAsync(serial, ["shell", "cmd connectivity airplane-mode " + (on ? "disable" : "enable")]);
    return !on;
  }

  /// <summary>Pushes the location out to the running device, longitude first the way ``geo`` wants it.</summary>
  public static Task SetLocationAsync(string serial, GeoPoint point) => AdbAsync(serial,
      ["emu", "geo", "fix", point.Longitude.ToString(CultureInfo.InvariantCulture),
        point.Latitude.ToString(CultureInfo.InvariantCulture)]);

  private static async Task<int> AvailableMemoryKbAsync(string serial)
  {
    var fields = (await AdbAsync(serial, ["shell", "grep MemAvailable /proc/meminfo"]))
        .Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // The value is 0 when the line is missing or not numeric, which makes CleanMemoryAsync's
    // difference unreliable for that call.
    return fields.Length > 1 && int.TryParse(fields[1], out var value) ? value : 0;
  }

  /// <summary>Kills every app that isn't needed, and reports how much memory came back.</summary>
  public static async Task<int> CleanMemoryAsync(string serial)
  {
    var before = await AvailableMemoryKbAsync(serial);
    await AdbAsync(serial, ["shell", "am kill-all; sleep 1"]);
    // The values are in kilobytes and are divided by 1024 into whole megabytes. Example: 1,200,000
    // before and 1,714,288 after gives 514,288 KB, which is 502 MB. A drop is clamped to 0.
    return Math.Max(0, (await AvailableMemoryKbAsync(serial)) - before) / 1024;
  }

  /// <summary>Two-way copy between the shared folder and the device's Download/Aircade.</summary>
  public static async Task SyncSharedFolderAsync(string serial)
  {
    Directory.CreateDirectory(SharedFolder);
    await AdbAsync(serial, ["shell", "mkdir -p /sdcard/Download/Aircade"]);
    // With --sync, only files newer than the device's copy are pushed. The trailing "\." copies
    // the folder's contents into the target rather than a nested folder.
    await AdbAllAsync(serial, ["push", "--sync", SharedFolder + @"\.", "/sdcard/Download/Aircade/"]);
    // The pull runs after the push, so files that arrived from the device aren't pushed back in
    // the same call.
    await AdbAllAsync(serial, ["pull", "-a", "/sdcard/Download/Aircade/.", SharedFolder]);
  }

  /// <summary>Copies the device's photos and videos into the media folder.</summary>
  public static async Task PullMediaAsync(string serial)
  {
    Directory.CreateDirectory(MediaFolder);
    // Each folder is pulled as a folder of its own inside the media folder. Pulling it again
    // overwrites the same paths.
    foreach (var folder in new[] { "DCIM", "Pictures", "Movies" })
        await AdbAllAsync(serial, ["pull", "-a", "/sdcard/" + folder, MediaFolder]);
  }

  /// <summary>How many camera devices the device can see, or -1 when that can't be read.</summary>
  public static async Task<int> CameraCountAsync(string serial) =>
      int.TryParse((await AdbAsync(serial, ["shell", "dumpsys media.camera | grep -m1 'Number of camera devices'"]))
          .Split(' ').Last(), out var count) ? count : -1;

  /// <summary>Whether the device's vibrator is currently on.</summary>
  public static async Task<bool> IsVibratingAsync(string serial) =>
    (await AdbAsync(serial, ["shell", "dumpsys vibrator_manager | grep -c mIsVibrating=true"])) is not ("0" or "");

  /// <summary>The GPU line from the device itself, which is where the driver and its version are reported.</summary>
  public static Task<string> GraphicsInfoAsync(string serial) =>
      AdbAsync(serial, ["shell", "dumpsys SurfaceFlinger | grep -m1 '^GLES:'"]);

  /// <summary>Starts the emulator's own recorder on the device. The time limit means a forgotten stop still ends the recording.</summary>
  public static Task RecordStartAsync(string serial, string path) =>
      AdbAsync(serial, ["emu", "screenrecord", "start", "--time-limit", "180", path]);

  public static Task RecordStopAsync(string serial) =>
      AdbAsync(serial, ["emu", "screenrecord", "stop"]);

  /// <summary>Starts a watcher that ends the emulator when this process exits, also when it can't clean up after itself. Best effort.</summary>
  public static void WatchForAppExit(int enginePid)
  {
    var info = new ProcessStartInfo("powershell.exe")
    {
      UseShellExecute = false,
      CreateNoWindow = true
    };
    foreach (var arg in new[]
    {
      "-NoProfile", "-WindowStyle", "Hidden", "-Command",
      $"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue; " +
          $"Stop-Process -Id {enginePid} -Force -ErrorAction SilentlyContinue"
    })
      info.ArgumentList.Add(arg);
    // Dispose only releases this process's handle. The watcher keeps running on its own.
    try { Process.Start(info)?.Dispose(); } catch (Win32Exception) { }
  }

  /// <summary>The device this process controls.</summary>
  public static string AvdName => Instance.CurrentId;

  private static DeviceProfile? _device;

  /// <summary>The presented device: size from its resolution, density, rate and hardware from its tier.</summary>
  public static DeviceProfile Device => _device ??= SettingsStore.Current.Load().Device;

  public static int Width => Device.Width;
  public static int Height => Device.Height;
  public static string LogPath => Path.Combine(DataDir, "engine" + Instance.FileSuffix(AvdName) + ".log");

  public const int DefaultScreenWidth = 1280;
  public const int DefaultScreenHeight = 720;

  private static readonly string LocalAppData =
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
  public static readonly string DataDir = LegacyMigration.PrepareDataFolder(LocalAppData);
  public static readonly string OwnSdk = Path.Combine(DataDir, "sdk");
  private static readonly string AvdHome = Path.Combine(DataDir, "avd");
  private static string DeviceDir => Path.Combine(AvdHome, AvdName + ".avd");

  /// <summary>The SDK folder the device runs on.</summary>
  public static string SdkRoot { get; set; } = OwnSdk;

  /// <summary>The device's user data files, which a wipe removes.</summary>
  private static readonly string[] UserdataFiles = ["userdata-qemu.img", "userdata-qemu.img.qcow2"];

  /// <summary>The tag installed when this app was built.</summary>
  public const string ImageTarget = "android-36";
  public const string ImageRelativePath = "system-images/android-36/google_apis_playstore/x86_64/";

  /// <summary>Earlier images this app still finds and upgrades.</summary>
  public static readonly string[] LegacyImages = ["system-images/android-34/google_apis_playstore/x86_64/"];

  /// <summary>Snoozes the system notifications that come back at every start.</summary>
  public const string TidyNotificationsCommand =
    "for k in $(cmd notification list | grep -E '^-?[0-9]+\\|android\\|(19\\|null|2345\\|ChFBbmRyb2lkTG9ja1NjcmVlbh)'); do " +
    "cmd notification snooze --for 2000000000 \"$k\"; done";

  private static string Exe(string name) =>
      OperatingSystem.IsWindows() ? name + ".exe" : name;

  /// <summary>
  /// An SDK folder counts only when all three things the app needs are in it.
  /// A folder that merely exists would let a half-finished install or an
  /// unrelated leftover stand in for the real one.
  /// </summary>
  public static bool IsCompleteSdk(string root) =>
      File.Exists(Path.Combine(root, "emulator", Exe("emulator")))
      && File.Exists(Path.Combine(root, "platform-tools", Exe("adb")))
      && Directory.Exists(Path.Combine(root, ImageRelativePath));

  public static string? FindSdk() =>
      new[]
      {
        OwnSdk,
        Path.Combine(LocalAppData, "Android", "Sdk"),
        Environment.GetEnvironmentVariable("ANDROID_HOME") ?? "",
        Environment.GetEnvironmentVariable("ANDROID_SDK_ROOT") ?? ""
      }.FirstOrDefault(root => root.Length > 0 && IsCompleteSdk(root));

  /// <summary>The lines the app writes into a device's config.ini.</summary>
  public static string[] DeviceConfigLines()
  {
    var lines = new List<string>
    {
      "AvdId=" + AvdName,
      "avd.ini.displayname=Dravitix",
      "avd.ini.encoding=UTF-8",
      "PlayStore.enabled=true",
      "abi.type=x86_64",
      "hw.cpu.arch=x86_64",
      "image.sysdir.1=" + ImageRelativePath,
      "tag.display=Google Play",
      "tag.id=google_apis_playstore",
      "hw.mainKeys=no",
      "hw.keyboard=yes",
      "hw.gpu.enabled=yes",
      "hw.gpu.mode=host",
      "vm.heapSize=512",
      $"disk.dataPartition.size={NewDeviceStorageGB}G",
      "hw.sdCard=no",
      "showDeviceFrame=no",
      "skin.path=_no_skin"
    };
    lines.AddRange(HardwareSettings(Device));
    return [.. lines];
  }

  /// <summary>The data partition size a new device gets: the saved choice while the free space still allows it, otherwise the default for that space.</summary>
  public static int NewDeviceStorageGB
  {
    get
    {
      var free = Storage.FreeGB(DataDir);
      var chosen = SettingsStore.Current.StorageGB;
      // A saved size of 0 or less means no choice. A choice the free space no longer allows falls
      // back to the default for that space.
      return chosen > 0 && Storage.Allowed(free).Contains(chosen) ? chosen : Storage.DefaultSize(free);
    }
  }

  /// <summary>The data partition size the device's config.ini names, or null when the device has no config yet.</summary>
  public static int? CurrentStorageGB
  {
    get
    {
      var config = Path.Combine(DeviceDir, "config.ini");
      if (!File.Exists(config)) return null;
      return Storage.SizeInConfig(File.ReadAllText(config));
    }
  }

  /// <summary>The free space there would be once the device's user data is gone.</summary>
  public static double FreeGBAfterWipe =>
      Storage.FreeGB(DataDir) + UserdataFiles
          .Select(name => new FileInfo(Path.Combine(DeviceDir, name)))
          .Where(file => file.Exists)
          .Sum(file => file.Length) / 1.073741824e9;

  /// <summary>Writes the new data partition size and removes the user data, so the next start builds it at that size.</summary>
  public static void SetStorageForWipe(int sizeGB)
  {
    var config = Path.Combine(DeviceDir, "config.ini");
    File.WriteAllText(config, Storage.Setting(File.ReadAllText(config), sizeGB));
    // The size is written before the user data is removed, so the next start rebuilds the
    // partition at the new size.
    foreach (var name in UserdataFiles) File.Delete(Path.Combine(DeviceDir, name));
  }

  /// <summary>The keys the size settings own, so changing the size can replace them without touching anything else.</summary>
  public static string[] HardwareSettings(DeviceProfile device) =>
  [
      $"hw.lcd.width={device.Width}",
      $"hw.lcd.height={device.Height}",
      $"hw.lcd.density={device.Dpi}",
      $"hw.lcd.vsync={device.Fps}",
      $"hw.ramSize={device.MemoryMB}",
      $"hw.cpu.ncore={device.Cores}",
      "hw.initialOrientation=" + (device.Resolution.IsPortrait ? "portrait" : "landscape"),
      $"skin.name={device.Width}x{device.Height}",
    ];

  /// <summary>A config.ini with the size settings the device has now, and nothing else changed.</summary>
  public static string UpdatedConfig(string text, DeviceProfile device)
  {
    var fresh = HardwareSettings(device);
    // A key is the text before the first '='. Every existing line with one of these keys is
    // dropped and replaced by the fresh value.
    var keys = fresh.Select(line => line.Split('=')[0]).ToHashSet();
    var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries)
        .Select(line => line.TrimEnd('\r'))
        .Where(line => !keys.Contains(line.Split('=')[0]));
    // The fresh lines are appended at the end, and the file always ends with a newline.
    return string.Join("\n", lines.Concat(fresh)) + "\n";
  }

  /// <summary>The device's language, taken from the PC's: a tag like ko-KR, which is also the fallback.</summary>
  public static string DeviceLocale(string? name = null)
  {
    var culture = name ?? CultureInfo.CurrentUICulture.Name;
    // Only ASCII letters, digits and hyphens are accepted, because the tag goes unquoted into a
    // device shell command. Anything else, or an empty name, becomes ko-KR.
    return culture.Length > 0 && culture.All(c => char.IsAsciiLetterOrDigit(c) || c == '-') ? culture : "ko-KR";
  }

  public static int RamMegabytes(long? totalBytes = null) =>
      (int)Math.Clamp((totalBytes ?? GC.GetGCMemoryInfo().TotalAvailableMemoryBytes) / 2 / 1_048_576, 2048, 6144);
  public static int CpuCores(int? processors = null) =>
      Math.Clamp((processors ?? Environment.ProcessorCount) / 2, 2, 6);

  /// <summary>Creates the device if it doesn't exist yet, and brings an existing one's settings and image up to date.</summary>
  public static void EnsureDevice()
  {
    Directory.CreateDirectory(DeviceDir);
    var ini = Path.Combine(AvdHome, AvdName + ".ini");
    if (!File.Exists(ini))
      File.WriteAllText(ini, $"avd.ini.encoding=UTF-8\npath={DeviceDir}\ntarget={ImageTarget}\n");
    // An existing config is refreshed, never rewritten from scratch, so keys outside the size
    // settings and the image line keep their values.
    var config = Path.Combine(DeviceDir, "config.ini");
    if (!File.Exists(config))
    {
      // A brand-new config already names the current image, so the upgrade and cleanup steps below
      // are skipped.
      File.WriteAllLines(config, DeviceConfigLines());
      return;
    }
    var existing = File.ReadAllText(config);
    var refreshed = UpdatedConfig(existing, Device);
    // The size settings are refreshed first and the image line is repointed second, so "upgraded
    // != refreshed" is true only when the image actually changed.
    var upgraded = UpgradedImage(refreshed);
    if (upgraded != refreshed)
    {
      // The cache gets the new image's revision only when its build.prop can be read. Otherwise
      // the old cache file stays as it is.
      var build = ImageBuild(Path.Combine(SdkRoot, ImageRelativePath));
      if (build is not null) File.WriteAllText(Path.Combine(DeviceDir, "version_num.cache"), build);
      File.WriteAllText(ini, UpgradedIni(File.ReadAllText(ini)));
      refreshed = upgraded;
    }
    // The file is written only when something changed, so an up-to-date device's config is left
    // untouched.
    if (refreshed != existing) File.WriteAllText(config, refreshed);
    // This runs after the config is saved, so the device that was just repointed no longer counts
    // as using the legacy image.
    RemoveLegacyImagesIfUnused();
  }

  /// <summary>Repoints a config's device image from any earlier image to the current one, leaving any other image as it is.</summary>
  public static string UpgradedImage(string config) => string.Join("\n",
      config.Split('\n', StringSplitOptions.None).Select(line =>
      {
        var clean = line.TrimEnd('\r');
        return clean.StartsWith("image.sysdir.1=")
            && LegacyImages.Contains(clean["image.sysdir.1=".Length..].Replace('\\', '/'))
                ? "image.sysdir.1=" + ImageRelativePath : line;
      }));

  /// <summary>An image's own revision number, which is what its device records when it is made from that image.</summary>
  public static string? ImageBuild(string imageDir)
  {
    var properties = Path.Combine(imageDir, "build.prop");
    if (!File.Exists(properties)) return null;
    var line = File.ReadLines(properties).Select(l => l.TrimEnd('\r'))
        .FirstOrDefault(l => l.StartsWith("ro.build.version.incremental="));
    // Null means either no build.prop or no incremental line in it.
    return line?["ro.build.version.incremental=".Length..];
  }

  /// <summary>Points a device's ini at the current image target.</summary>
  public static string UpgradedIni(string ini) => string.Join("\n",
      ini.Split('\n', StringSplitOptions.None).Select(line =>
          line.StartsWith("target=") ? "target=" + ImageTarget : line));

  /// <summary>Removes earlier images that no device points at any more.</summary>
  public static void RemoveLegacyImagesIfUnused()
  {
    if (!Directory.Exists(AvdHome)) return;
    var configs = Directory.GetDirectories(AvdHome, "*.avd")
        .Select(dir => Path.Combine(dir, "config.ini")).Where(File.Exists)
        .Select(file => File.ReadAllText(file).Replace('\\', '/')).ToList();
    foreach (var legacy in LegacyImages)
    {
      var directory = Path.Combine(OwnSdk, legacy);
      // An image is kept while any device config still points at it. Configs were normalized to
      // slashes above for this comparison.
      if (!Directory.Exists(directory) || configs.Any(c => c.Contains("image.sysdir.1=" + legacy))) continue;
      try
      {
        Directory.Delete(directory, true);
        // Folders the removal left empty, up to the system-images folder itself.
        var root = Path.GetFullPath(Path.Combine(OwnSdk, "system-images"));
        // The loop climbs upward from the removed folder and deletes each parent only while it is
        // empty. It stops before the system-images folder, so that folder itself is kept.
        for (var parent = Path.GetDirectoryName(Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, '/'));
             parent is not null && parent.Length > root.Length && !Directory.EnumerateFileSystemEntries(parent).Any();
             parent = Path.GetDirectoryName(parent))
          Directory.Delete(parent);
      }
      catch (IOException) { }
      catch (UnauthorizedAccessException) { }
    }
  }

  /// <summary>An emulator already running under this device's name is adopted instead of starting a second one against the same files.</summary>
  /// <param name="avd">Whose instances to look for; null means this process's own device.</param>
  public static Connection? RunningConnection(string? avd = null)
  {
    // The emulator keeps one ini per running instance under its temp folder,
    // so both temp locations are looked at.
    var roots = new[]
    {
      Path.Combine(LocalAppData, "Temp", "avd", "running"),
      Path.Combine(Path.GetTempPath(), "avd", "running"),
    }.Where(Directory.Exists).Distinct();
    foreach (var root in roots)
      foreach (var file in Directory.GetFiles(root, "pid_*.ini"))
      {
        string text;
        try { text = File.ReadAllText(file); }
        catch (IOException) { continue; }
        catch (UnauthorizedAccessException) { continue; }
        var connection = ParseRunningIni(file, text, avd);
        // An ini can outlive its emulator, so it counts only while its process is still alive.
        if (connection is not null && IsAlive(connection.Pid)) return connection;
      }
    return null;
  }

  /// <summary>Reads one running ini: the device it runs, the process id from the file name, and the gRPC port, token and console port.</summary>
  public static Connection? ParseRunningIni(string fileName, string text, string? avdName = null)
  {
      var values = text.Split('\n', StringSplitOptions.None)
        .Select(line => line.TrimEnd('\r').Split('=', 2))
        .Where(parts => parts.Length == 2)
        .GroupBy(parts => parts[0]).ToDictionary(group => group.Key, group => group.First()[1]);
    // The process id is the last underscore-separated part of the file name, as in "pid_1234".
    var fileParts = Path.GetFileNameWithoutExtension(fileName).Split('_');
    if (values.GetValueOrDefault("avd.id") == (avdName ?? AvdName)
        && int.TryParse(fileParts.Last(), out var pid)
        && int.TryParse(values.GetValueOrDefault("grpc.port"), out var port)
        && values.TryGetValue("grpc.token", out var token)
        && values.TryGetValue("port.serial", out var serial))
      return new Connection(pid, port, token, "emulator-" + serial);
    return null;
  }

  /// <summary>Starts the emulator, then polls until its marker file says the device is reachable.</summary>
  public static async Task<Connection> StartAndConnectAsync(CancellationToken cancel = default)
  {
    // A previous run that died hard leaves lock files behind, and the emulator
    // then refuses to start the device at all.
    for (var attempt = 0; attempt < 3; attempt++)
    {
      RemoveStaleLocks();
      DateTime? exited;
      using (var process = Start())
      {
        var started = DateTime.UtcNow;
        // A live process gets two minutes to connect; one that has exited
        // still gets ten seconds for a connection it may already have made.
        exited = null;
        while (DateTime.UtcNow - started < TimeSpan.FromMinutes(2)
               && (exited is null || DateTime.UtcNow - exited.Value < TimeSpan.FromSeconds(10)))
        {
          var existing = RunningConnection();
          if (existing is not null) return existing;
          if (exited is null && process.HasExited) exited = DateTime.UtcNow;
          await Task.Delay(300, cancel);
        }
        // A process still running after two minutes without a connection ends the retries. Only a
        // process that exited leads to another attempt, after a three-second pause.
        if (!process.HasExited) break;
        await Task.Delay(3000, cancel);
      }
      exited = null;
    }
    throw new InvalidOperationException(L.F($"안드로이드를 시작하지 못했습니다. 기록: {LogPath}"));
  }

  /// <summary>The emulator's command line: no window, the given gRPC and console ports, and the renderer and extras the settings ask for.</summary>
  public static string[] LaunchArguments(EngineSettings settings, int port, int console = 5620)
  {
    var args = new List<string>
    {
      "-avd", AvdName,
      "-no-window",
      "-port", console.ToString(),
      "-grpc", port.ToString(),
      "-grpc-use-token",
      "-no-boot-anim",
      "-gpu", settings.Graphics == GraphicsMode.Software ? "swiftshader_indirect" : "host",
      "-no-snapshot",
      "-feature", EngineFeatures(settings)
    };
    args.AddRange(settings.PublicDns ? ["-dns-server", "8.8.8.8,1.1.1.1"] : []);
    args.AddRange(settings.Camera ? ["-camera-back", "webcam0", "-camera-front", "webcam0"] : []);
    args.AddRange(settings.Microphone ? ["-allow-host-audio"] : []);
    return [.. args];
  }

  /// <summary>Vulkan off, and native texture decompression on when the settings ask for it.</summary>
  public static string EngineFeatures(EngineSettings settings) =>
    settings.NativeTextures ? "-Vulkan,NativeTextureDecompression" : "-Vulkan";

  private static FileLock? _portLock;
  private static FileLock? _consoleLock;
  private static TextWriter? _log;
  private static Process Start()
  {
    Directory.CreateDirectory(DataDir);
    var info = new ProcessStartInfo(Path.Combine(SdkRoot, "emulator", Exe("emulator")))
    {
      UseShellExecute = false,
      CreateNoWindow = true,
      RedirectStandardOutput = true,
      RedirectStandardError = true
    };
    var settings = SettingsStore.Current.Load();
    // The previous reservation is released first, so a retry can get the same port back.
    _portLock?.Dispose(); _portLock = null;
    var (port, portLock) = EnginePort.Reserve(DataDir, 8554)
        ?? throw new InvalidOperationException(L.T("쓸 수 있는 포트가 없습니다."));
    _portLock = portLock;
    // The earlier console reservation is released before a new one is taken, the same way as the
    // gRPC port above.
    _consoleLock?.Dispose();
    var (consolePort, consoleLock) = EnginePort.ReserveConsole(DataDir, 5620)
        ?? throw new InvalidOperationException(L.T("쓸 수 있는 포트가 없습니다."));
    _consoleLock = consoleLock;
    foreach (var arg in LaunchArguments(settings, port, consolePort))
      info.ArgumentList.Add(arg);
    // A failure to write the GPU preference doesn't stop the start.
    try { GpuPreference.Apply(SdkRoot, settings.PreferDedicatedGpu); }
    catch (Exception e) when (e is UnauthorizedAccessException or IOException or System.Security.SecurityException) { }
    if (SettingsStore.Current.WipeOnNextStart)
    {
      // The flag is cleared before the process starts, so the wipe is asked for on one start only,
      // even when that start then fails.
      SettingsStore.Current.WipeOnNextStart = false;
      info.ArgumentList.Add("-wipe-data");
    }
    // The child gets these folders set explicitly, so the emulator uses this SDK and device folder
    // whatever the user's environment says.
    info.Environment["ANDROID_HOME"] = SdkRoot;
    info.Environment["ANDROID_SDK_ROOT"] = SdkRoot;
    info.Environment["ANDROID_AVD_HOME"] = AvdHome;
    var process = Process.Start(info) ?? throw new InvalidOperationException(L.T("안드로이드를 시작하지 못했습니다."));
    // Shared between the two output handlers, which otherwise race over who
    // writes each line. The previous start's writer is closed first, so a retry can open the log again.
    _log?.Dispose();
    var log = _log = TextWriter.Synchronized(
        new StreamWriter(LogPath, append: false) { AutoFlush = true });
    // e.Data is null once the stream ends, and that final event is not written to the log.
    process.OutputDataReceived += (_, e) => { if (e.Data is not null) log.WriteLine(e.Data); };
    process.ErrorDataReceived += (_, e) => { if (e.Data is not null) log.WriteLine(e.Data); };
    process.BeginOutputReadLine();
    process.BeginErrorReadLine();
    return process;
  }

  /// <summary>Removes lock files a previous run left in the device folder.</summary>
  private static void RemoveStaleLocks()
  {
    if (!Directory.Exists(DeviceDir)) return;
    foreach (var file in Directory.GetFiles(DeviceDir, "*.lock"))
    {
      try { File.Delete(file); }
      catch (IOException) { }
    }
  }

  private static bool IsAlive(int pid)
  {
    try
    {
      using var process = Process.GetProcessById(pid);
      return !process.HasExited;
    }
    catch (ArgumentException) { return false; }
  }

  /// <summary>Runs a command to its end and returns its exit code along with what it printed. -1 means the command could not be started at all.</summary>
  /// <remarks>Output comes from the emulator and adb, never a person.</remarks>
  private static async Task<(int ExitCode, string Output)> RunAsync(string file, string[] args)
  {
    var info = new ProcessStartInfo(file)
    {
      UseShellExecute = false,
      CreateNoWindow = true,
      RedirectStandardOutput = true,
      RedirectStandardError = true
    };
    foreach (var arg in args) info.ArgumentList.Add(arg);
    try
    {
      using var process = Process.Start(info);
      if (process is null) return (-1, "");
      // Reading stderr starts before stdout is awaited, so neither pipe can fill up and stall the
      // child while the other is being drained.
      var errors = process.StandardError.ReadToEndAsync();
      var output = await process.StandardOutput.ReadToEndAsync();
      await errors;
      await process.WaitForExitAsync();
      return (process.ExitCode, output);
    }
    catch (Win32Exception e) { return (-1, e.Message); }
  }

  /// <returns>adb's output, trimmed; when adb can't be started, the reason, so it stays visible.</returns>
  private static async Task<string> AdbAsync(string serial, string[] args)
  {
    var result = await RunAsync(
        Path.Combine(SdkRoot, "platform-tools", Exe("adb")),
        ["-s", serial, .. args]);
    return result.Output.Trim();
  }

  /// <summary>Whether the device considers itself booted, which is the signal everything else waits on.</summary>
  public static async Task<bool> IsBootedAsync(string serial) =>
    await AdbAsync(serial, ["shell", "getprop", "sys.boot_completed"]) == "1";

  public static async Task WaitForBootAsync(Connection connection, CancellationToken cancel = default, TimeSpan? timeout = null)
  {
    var started = DateTime.UtcNow;
    while (await AdbAsync(connection.Serial, ["shell", "getprop", "sys.boot_completed"]) != "1")
    {
      // The start time is taken once, so the timeout covers both boot waits together, the one
      // before the reboot and the one after it.
      if (timeout is { } within && DateTime.UtcNow - started > within)
        throw new InvalidOperationException(L.T("안드로이드 부팅이 끝나지 않습니다. 앱을 다시 실행해 주세요."));
      await Task.Delay(1000, cancel);
    }
    // A device left on the ANGLE GL driver is switched back to the native one
    // and rebooted; for every other device this is a no-op.
    if (await AdbAsync(connection.Serial, ["shell", "settings get global angle_gl_driver_all_angle"]) == "1")
    {
      await AdbAsync(connection.Serial, ["shell", "settings put global angle_gl_driver_all_angle 0; sleep 3; sync"]);
      await AdbAsync(connection.Serial, ["reboot"]);
      // The pause lets the reboot take the device down first. Otherwise the old boot_completed
      // value of "1" could still be read.
      await Task.Delay(5000, cancel);
      while (await AdbAsync(connection.Serial, ["shell", "getprop", "sys.boot_completed"]) != "1")
      {
        if (timeout is { } within && DateTime.UtcNow - started > within)
          throw new InvalidOperationException(L.T("안드로이드 부팅이 끝나지 않습니다. 앱을 다시 실행해 주세요."));
        await Task.Delay(1000, cancel);
      }
    }
    if (SettingsStore.Current.PendingLocale is { } pending)
    {
      await SetLocaleAsync(connection.Serial, pending);
      // The pending locale is cleared only after it has been applied. If applying it throws, it
      // stays pending for the next boot.
      SettingsStore.Current.PendingLocale = null;
    }
    await AdbAsync(connection.Serial,
        ["shell", "wm set-ignore-orientation-request true; " +
          "wm set-letterbox-style --isEducationEnabled false; " +
          "wm user-rotation lock 0; wm fixed-to-user-rotation default; " +
          "settings put system accelerometer_rotation 0; settings put system user_rotation 0; " +
          // Keeps the soft keyboard and handwriting UI from covering the screen
          // while the hardware keyboard is in use.
          "settings put secure show_ime_with_hard_keyboard 0; " +
          "settings put secure stylus_handwriting_enabled 0; " +
          // Only a device with no language set yet gets the PC's.
          "[ \"$(settings get system system_locales)\" = null ] && settings put system system_locales " + DeviceLocale()]);
    // The display preferences come from the default settings, not the current ones.
    await ApplyDisplayPrefsAsync(connection.Serial, SettingsStore.Default.App.Display);
    if (SettingsStore.Current.Location is { } location) await SetLocationAsync(connection.Serial, location);
    await TidyNotificationsAsync(connection.Serial);
    // Notifications keep being posted after boot, so a second pass runs a
    // little later.
    var serial = connection.Serial;
    // The second pass is not awaited. The serial is copied first so the delayed task doesn't hold
    // the connection.
    _ = Task.Run(async () =>
    {
      await Task.Delay(TimeSpan.FromSeconds(30));
      await TidyNotificationsAsync(serial);
    });
  }

  /// <summary>Snoozes the system notifications that come back at every start.</summary>
  public static Task TidyNotificationsAsync(string serial) =>
    AdbAsync(serial, ["shell", TidyNotificationsCommand]);

  /// <summary>Applies the display preferences to a running device.</summary>
  public static Task ApplyDisplayPrefsAsync(string serial, AndroidDisplayPrefs prefs) =>
    AdbAsync(serial, ["shell", prefs.ShellCommand]);

  /// <summary>The package on top of Android's screen.</summary>
  public static async Task<string?> ForegroundPackageAsync(string serial) =>
    ParseForegroundPackage(await AdbAsync(serial, ["shell", "dumpsys activity activities | grep -m1 topResumedActivity"]));

  /// <summary>The package a dumpsys line shows on top, or null when none is.</summary>
  public static string? ParseForegroundPackage(string line)
  {
      var match = ForegroundPattern().Match(line);
      return match.Success ? match.Groups[1].Value : null;
  }

  [GeneratedRegex(@" u\d+ ([\w.]+)/")]
  private static partial Regex ForegroundPattern();

  /// <summary>Asks Android to power off through the emulator's own console before killing the process.</summary>
  public static async Task StopAsync(Connection connection)
  {
    // The console is asked to shut down first. The process tree is killed only if it is still
    // running six seconds later.
    await AdbAsync(connection.Serial, ["emu", "kill"]);
    try
    {
      using var process = Process.GetProcessById(connection.Pid);
      using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(6));
      try { await process.WaitForExitAsync(wait.Token); }
      catch (OperationCanceledException) { process.Kill(entireProcessTree: true); }
    }
    catch (ArgumentException) { } // already gone
    catch (InvalidOperationException) { }
  }

  /// <summary>The first free gRPC port from the emulator's default 8554 on.</summary>
  /// <remarks>The emulator is bound to loopback, so a port that is taken is one something else here owns.</remarks>
  public static int FreePort(int first = 8554)
  {
    // Ports first through first+99 are tried, and each is bound on loopback and released at once.
    for (var port = first; port < first + 100; port++)
    {
      try
      {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        listener.Stop();
        return port;
      }
      catch (SocketException) { }
    }
    throw new InvalidOperationException(L.T("쓸 수 있는 포트가 없습니다."));
  }

  public static async Task<string?> CheckAccelerationAsync()
  {
    var emulator = Path.Combine(SdkRoot, "emulator", Exe("emulator"));
    var (code, details) = await RunAsync(emulator, ["-accel-check"]);
    // Only exit code 0 counts as acceleration being available. Any other code returns the hint
    // followed by the emulator's own output.
    return code == 0 ? null
        : L.T("PC 의 가상화 기능을 쓸 수 없습니다. Windows 기능에서 'Windows 하이퍼바이저 플랫폼'을 켜고, ")
          + L.T("BIOS 에서 가상화(VT-x/SVM)가 켜져 있는지 확인해 주세요.\n") + details.Trim();
  }

  public static async Task<string?> CurrentLocaleAsync(string serial)
  {
    var value = await AdbAsync(serial, ["shell", "settings get system system_locales"]);
    // Both empty output and the text "null" mean no locale has been set.
    return value.Length == 0 || value == "null" ? null : value; // null: the system's own default
  }

  public static async Task SetLocaleAsync(string serial, string tag)
  {
    // A tag with any character other than ASCII letters, digits or hyphens is ignored, because it
    // goes unquoted into the shell command.
    if (tag.Length is 0 || !tag.All(c => char.IsAsciiLetterOrDigit(c) || c == '-')) return;
    await AdbAsync(serial, ["shell", "settings put system system_locales " + tag + "; sleep 1; sync"]);
  }
}
