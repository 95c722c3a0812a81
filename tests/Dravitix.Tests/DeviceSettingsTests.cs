/*
 * Checks the device settings rules, none of which need a running device: how DeviceProfile is
 * sized and clamped against HostLimits, how DevicePresets are matched, the launch-counted trial in
 * SettingsStore, hotkey overrides, and data partition sizes read from and written to config text.
 * Each SettingsStore gets its own folder from TestHome, so every test starts with no saved file.
 */
namespace Dravitix.Tests;

public class DeviceSettingsTests
{
    static readonly HostLimits Big = new(8, 16384);

    [Fact]
    public void StandardProfileAndValidationStayInsideHostLimits()
    {
        // On the 8-core, 16384 MB host the standard profile asks for 4 cores and 6144 MB, at 1280
        // × 720, density 320 and 60 fps.
        Assert.Equal(new DeviceProfile(4, 6144, 1280, 720, 320, 60), DeviceProfile.Standard(Big));

        var tiny = new HostLimits(1, 4096);
        // On a 1-core, 4096 MB host, 8 cores drop to 1 and 8192 MB to 2048. The resolution 1000 ×
        // 500, density 999 and 45 fps come back as 1280 × 720, 320 and 60.
        Assert.Equal(new DeviceProfile(1, 2048, 1280, 720, 320, 60),
            new DeviceProfile(8, 8192, 1000, 500, 999, 45).Validated(tiny));
        // A saved value between choices takes the largest choice below it.
        Assert.Equal(4096, new DeviceProfile(2, 5000, 1920, 1080, 480, 30).Validated(Big).MemoryMB);
    }

    [Fact]
    public void PresetsMatchTheirOwnProfileOnly()
    {
        // Each preset, once sized for the host, must match back to that same preset.
        foreach (var preset in DevicePresets.All)
            Assert.Equal(preset, DevicePresets.Matching(preset.Profile(Big), Big));
        // Nothing matches 3 cores, 1600 × 900, density 400 and 90 fps, so Matching gives null.
        Assert.Null(DevicePresets.Matching(new DeviceProfile(3, 4096, 1600, 900, 400, 90), Big));
    }

    /// <summary>
    /// Only the core count varies, so a trial differs from the saved settings by just the flag each
    /// test sets.
    /// </summary>
    static EngineSettings Settings(int cores) => new(new DeviceProfile(cores, 2048, 1280, 720, 320, 60), GraphicsMode.Automatic, false);

    [Fact]
    public void TrialRollsBackWhenTwoLaunchesGoUnconfirmed()
    {
        var store = new SettingsStore(Path.Combine(TestHome.NewFolder(), "settings.json"));
        store.Save(Settings(2));

        store.BeginTrial(Settings(2) with { PublicDns = true });
        Assert.True(store.TrialActive);
        // The first unconfirmed launch of a trial returns false and keeps the trial settings in
        // force.
        Assert.False(store.BeginLaunch());
        Assert.True(store.Load().PublicDns);
        // The second launch without confirmation returns true, ends the trial and restores the
        // settings saved before BeginTrial.
        Assert.True(store.BeginLaunch());
        Assert.False(store.TrialActive);
        Assert.False(store.Load().PublicDns);

        // A suspended trial gets one more launch; a confirmed one is kept.
        store.BeginTrial(Settings(2) with { Camera = true });
        store.BeginLaunch();
        store.SuspendTrial();
        Assert.False(store.BeginLaunch());
        store.ConfirmTrial();
        Assert.False(store.TrialActive);
        Assert.False(store.BeginLaunch());
        Assert.True(store.Load().Camera);
        // Rollback returns false once the trial is confirmed and none is pending.
        Assert.False(store.Rollback());
    }

    [Fact]
    public void HotkeysAreStoredAsOverridesOfTheDefaults()
    {
        var store = new SettingsStore(Path.Combine(TestHome.NewFolder(), "settings.json"));
        var homeKey = store.Hotkeys.Key("home")!;
        // Edits to this table are saved by assigning it back to store.Hotkeys, and are checked on
        // a table read back from the store afterwards.
        var table = store.Hotkeys;
        // Taking another action's key leaves that action unbound.
        table.Set("rotate", homeKey);
        table.Clear("back");
        store.Hotkeys = table;

        var read = store.Hotkeys;
        Assert.Equal("rotate", read.Find(homeKey));
        Assert.Null(read.Key("home"));
        Assert.Null(read.Key("back"));
        // After these changes, Ctrl plus OemOpenBrackets is expected to map to no action.
        Assert.Null(read.Find(new Hotkey("OemOpenBrackets", Ctrl: true)));
        // Reset brings back the default bindings, so home again owns the key that rotate took.
        read.Reset();
        Assert.Equal("home", read.Find(homeKey));

        Assert.True(new Hotkey("F5").IsAllowed);
        Assert.False(new Hotkey("A", Shift: true).IsAllowed);
        // The title lists Ctrl before Shift and shows the key named D5 as 5.
        Assert.Equal("Ctrl+Shift+5", new Hotkey("D5", Ctrl: true, Shift: true).Title);
    }

    [Fact]
    public void StorageSizesFollowFreeSpaceAndTheConfigLine()
    {
        // The offered sizes follow the free space passed in: 100 allows 16, 32 and 64. The default
        // is 64 with 1000 free and 16 with 10.
        Assert.Equal([16, 32, 64], Storage.Allowed(100));
        Assert.Equal(64, Storage.DefaultSize(1000));
        Assert.Equal(16, Storage.DefaultSize(10));
        // The size line is read in G units: 2048M gives 2 and 1.5T gives 1536. A value with no
        // number gives null.
        Assert.Equal(2, Storage.SizeInConfig("a=1\ndisk.dataPartition.size=2048M\n"));
        Assert.Equal(1536, Storage.SizeInConfig("disk.dataPartition.size=1.5T"));
        Assert.Null(Storage.SizeInConfig("disk.dataPartition.size=big"));
        // Writing a size turns CRLF into LF and drops blank lines. It also removes the old size
        // line and appends the new one, ending with a newline.
        Assert.Equal("a=1\nb=2\ndisk.dataPartition.size=32G\n",
            Storage.Setting("a=1\r\ndisk.dataPartition.size=8G\n\nb=2", 32));
    }
}
