/*
 * Checks Dravitix system helpers end to end through their public calls: language resolution,
 * engine port reservation, diagnostic log masking, update feed handling, legacy folder migration
 * and instance management. Each test that touches disk works in a fresh folder from
 * TestHome.NewFolder, so stores and lock files never carry over between tests.
 */
using System.Net;
using System.Net.Sockets;

namespace Dravitix.Tests;

public class SystemTests
{
    [Fact]
    public void ResolvePicksTheFirstSupportedLanguage()
    {
        Assert.Equal("pt", L.Resolve(["pt_BR"]));
        Assert.Equal("zh-Hant", L.Resolve(["zh-HK"]));
        Assert.Equal("zh-Hans", L.Resolve(["zh-CN"]));
        // An unsupported first entry is skipped, and a regional tag such as de-AT falls back to
        // its base language; an empty list yields en.
        Assert.Equal("de", L.Resolve(["xx", "de-AT"]));
        Assert.Equal("en", L.Resolve([]));
    }

    [Fact]
    public void PortReservationSkipsBusyAndLockedPorts()
    {
        var dataDir = TestHome.NewFolder();
        var busy = new TcpListener(IPAddress.Loopback, 0);
        busy.Start();
        // Port 0 lets the OS pick a free port, which this listener then keeps busy as the starting
        // point.
        var first = ((IPEndPoint)busy.LocalEndpoint).Port;
        try
        {
            var (port, held) = EnginePort.Reserve(dataDir, first)!.Value;
            // The busy start port is skipped, so the reservation lands one above it.
            Assert.Equal(first + 1, port);
            // While the first reservation is still held, the same request must move one port
            // further, so a held reservation counts as locked.
            using (held)
                Assert.Equal(first + 2, EnginePort.Reserve(dataDir, first)!.Value.Port);
        }
        finally { busy.Stop(); }
    }

    [Fact]
    public void MaskHidesWhatIdentifiesTheUser()
    {
        var masked = DiagnosticLog.Mask(
            "/home/bob/x token=abc mail bob.b@example.com at 192.0.2.7 aa:bb:cc:dd:ee:ff by Bob, al",
            home: "/home/bob", user: "bob");
        // The user name is matched regardless of case ("Bob" for "bob"), while the trailing "al"
        // stays, as does "al" as a user name in the next check.
        Assert.Equal("~/x token=<지움> mail <이메일> at <IP> <장치주소> by <사용자>, al", masked);
        Assert.Equal("al here", DiagnosticLog.Mask("al here", home: "", user: "al"));
        Assert.Equal("Authorization: <지움> from <장치주소>",
            DiagnosticLog.Mask("Authorization: Bearer abc123 from AA-BB-CC-DD-EE-FF", home: "", user: "al"));
    }

    [Fact]
    public void UpdateFeedIsParsedComparedAndDeclined()
    {
        var info = Updater.Parse("""{"version":"1.10.0","windows":{"url":"https://example.com/a.zip","sha256":"ab"}}""")!;
        Assert.Equal("https://example.com/a.zip", info.Windows!.Url);
        Assert.Null(Updater.Parse("not json"));
        // 1.10.0 must rank above 1.9.9, so versions are compared by number per part rather than as
        // text.
        Assert.True(Updater.IsNewer(info.Version, "1.9.9"));
        // Versions differing only by a trailing ".0" count as equal.
        Assert.False(Updater.IsNewer("1.0", "1.0.0"));

        var file = Path.Combine(TestHome.NewFolder(), "declined.txt");
        Assert.True(Updater.ShouldPrompt(info, file));
        Updater.Decline(info, file);
        Assert.False(Updater.ShouldPrompt(info, file));
        // A decline covers only its own version; a later feed version prompts again.
        Assert.True(Updater.ShouldPrompt(info with { Version = "1.11.0" }, file));
    }

    [Fact]
    public void LegacyFoldersMoveOnlyWhenSafe()
    {
        var parent = TestHome.NewFolder();
        var old = Path.Combine(parent, LegacyMigration.OldName);
        Directory.CreateDirectory(Path.Combine(old, "avd"));
        var ini = Path.Combine(old, "avd", "a.ini");
        // The second line starts with the old path but continues with "X", so it checks that only
        // whole path references get rewritten.
        File.WriteAllText(ini, $"path={old}/avd/a.avd\r\nother={old}X\r\n");

        // A predicate returning true keeps the legacy folder where it is; false moves it to
        // NewName and rewrites the ini.
        Assert.Equal(old, LegacyMigration.PrepareDataFolder(parent, _ => true));
        var fresh = LegacyMigration.PrepareDataFolder(parent, _ => false);
        Assert.Equal(Path.Combine(parent, LegacyMigration.NewName), fresh);
        Assert.Equal($"path={fresh}/avd/a.avd\r\nother={old}X\r\n", File.ReadAllText(Path.Combine(fresh, "avd", "a.ini")));

        var users = TestHome.NewFolder();
        Directory.CreateDirectory(Path.Combine(users, LegacyMigration.OldName));
        Assert.Equal(Path.Combine(users, LegacyMigration.OldName), LegacyMigration.PrepareUserFolder(users, onWindows: false));
        Assert.Equal(Path.Combine(users, LegacyMigration.NewName), LegacyMigration.PrepareUserFolder(users, onWindows: true));
    }

    [Fact]
    public void InstancesAreAddedRenamedClonedAndRemoved()
    {
        var store = new InstanceStore(TestHome.NewFolder());
        Assert.Equal(["dravitix"], store.Load().Select(r => r.Id));
        var phone = store.Add("Pixel");
        Assert.Equal(new InstanceRecord("dravitix-2", "Pixel"), phone);
        // A repeated name gets a number appended, while the id keeps counting up, so this record
        // takes dravitix-3.
        Assert.Equal("Pixel 2", store.Add("Pixel").Name);
        Assert.Throws<InvalidOperationException>(() => store.Add("  "));
        store.Rename(phone.Id, "Phone");
        Assert.Equal("Phone", store.NameOf(phone.Id));

        // Cloning fails until the source instance has an AVD folder on disk.
        Assert.Throws<InvalidOperationException>(() => store.Clone(phone.Id, "Copy"));
        var avd = Directory.CreateDirectory(store.AvdDir(phone.Id)).FullName;
        File.WriteAllText(Path.Combine(avd, "config.ini"), "AvdId=dravitix-2\navd.ini.displayname=Phone\nhw.ramSize=2048\n");
        File.WriteAllText(Path.Combine(avd, "hardware-qemu.ini"), "");
        File.WriteAllText(Path.Combine(avd, "multiinstance.lock"), "");
        var source = new SettingsStore(SettingsStore.PathFor(phone.Id, store.DataDir));
        source.Save(new EngineSettings(new DeviceProfile(2, 2048, 960, 540, 240, 30), GraphicsMode.Automatic, true));
        var copy = store.Clone(phone.Id, "Copy");
        var cloned = new SettingsStore(SettingsStore.PathFor(copy.Id, store.DataDir)).Load();
        Assert.Equal((960, 540), (cloned.Device.Width, cloned.Device.Height));
        Assert.Equal(source.Load(), cloned);
        Assert.Equal("dravitix-4", copy.Id);
        // Only config.ini is copied; the hardware and lock files are left behind.
        Assert.Equal(["config.ini"], Directory.GetFiles(store.AvdDir(copy.Id)).Select(Path.GetFileName));
        // AvdId and the display name are rewritten for the copy, while other keys such as
        // hw.ramSize are kept.
        Assert.Equal("AvdId=dravitix-4\navd.ini.displayname=Copy\nhw.ramSize=2048\n", File.ReadAllText(Path.Combine(store.AvdDir(copy.Id), "config.ini")));
        Assert.True(store.DiskBytes(copy.Id) > 0);

        Assert.Throws<InvalidOperationException>(() => store.Remove(Instance.DefaultId));
        store.Remove(phone.Id);
        Assert.False(Directory.Exists(avd));
        Assert.DoesNotContain(store.Load(), r => r.Id == phone.Id);
    }
}
