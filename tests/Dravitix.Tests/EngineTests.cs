/*
 * Runs the engine from end to end against the SDK under stubs/sdk: it checks acceleration, creates
 * and starts the device, waits for boot, streams frames while sending a touch, and stops.
 * DeviceTests then share one booted device from DeviceFixture to test installs, preinstalls,
 * device actions and file transfer. Both classes sit in the "engine" collection, which never runs
 * in parallel, because Stubs.UseSdk sets ANDROID_HOME and Engine.SdkRoot for the whole process.
 * The device keeps its state in the folder Stubs.State gives for its serial, and the tests read
 * that folder to check what each call changed.
 */
using System.Threading.Channels;
using Android.Emulation.Control;

namespace Dravitix.Tests;

/// <summary>
/// With parallelization disabled, xUnit runs this collection apart from every other collection, not
/// only apart from its own tests.
/// </summary>
[CollectionDefinition("engine", DisableParallelization = true)]
public class EngineCollection { }

[Collection("engine")]
public class EngineStartTests
{
    [Fact]
    public async Task StartsShowsTheScreenTakesATouchAndStops()
    {
        Stubs.UseSdk();
        // The acceleration check is expected to return null with this SDK.
        Assert.Null(await Engine.CheckAccelerationAsync());
        Engine.EnsureDevice();
        var connection = await Engine.StartAndConnectAsync();
        // RunningConnection must report the same connection that StartAndConnectAsync returned.
        Assert.Equal(connection, Engine.RunningConnection());
        await Engine.WaitForBootAsync(connection, timeout: TimeSpan.FromSeconds(60));
        Assert.True(await Engine.IsBootedAsync(connection.Serial));

        var log = Path.Combine(Stubs.State(connection.Serial), "input.log");
        // The log is deleted first, so the wait below ends only on a touch written by this run.
        File.Delete(log);
        var input = Channel.CreateUnbounded<InputEvent>();
        var frames = 0;
        // Frames arrive through the callback while events written to the channel are sent to the
        // device. The 60-second token bounds the whole run.
        var run = Bridge.RunAsync(connection, input.Reader, frame =>
        {
            // Each frame carries three bytes for every pixel of the Width × Height screen.
            Assert.Equal(Engine.Width * Engine.Height * 3, frame.Length);
            frames++;
            return Task.CompletedTask;
        }, new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token);
        var touch = new InputEvent { TouchEvent = new TouchEvent() };
        touch.TouchEvent.Touches.Add(new Touch { X = 10, Y = 20, Identifier = 1, Pressure = 1024 });
        await input.Writer.WriteAsync(touch);
        // Polls every 100 ms for at most 100 rounds, about 10 seconds, until two frames have
        // arrived and the touch log exists.
        for (var i = 0; i < 100 && (frames < 2 || !File.Exists(log)); i++) await Task.Delay(100);
        // Completing the writer closes the input channel before run is awaited.
        input.Writer.Complete();
        await run;

        Assert.True(frames >= 2);
        // The log must hold exactly one line, the touch written as protobuf JSON, which must parse
        // back equal to the event that was sent.
        Assert.Equal(touch, Google.Protobuf.JsonParser.Default.Parse<InputEvent>(File.ReadAllLines(log).Single()));

        await Engine.StopAsync(connection);
        Assert.Null(Engine.RunningConnection());
        // ImageBuild reads the build of the installed system image, and the image under this SDK
        // gives 13000001.
        Assert.Equal("13000001", Engine.ImageBuild(Path.Combine(Engine.SdkRoot, Engine.ImageRelativePath)));
    }
}

/// <summary>
/// Boots one device for a whole test class through IClassFixture and stops it when the class is
/// done.
/// </summary>
public sealed class DeviceFixture : IAsyncLifetime
{
    /// <summary>
    /// Set in InitializeAsync, which xUnit runs before any test receives the fixture.
    /// </summary>
    public Connection Connection { get; private set; } = null!;
    public string Serial => Connection.Serial;
    public async Task InitializeAsync() => Connection = await Stubs.StartAsync();
    public Task DisposeAsync() => Engine.StopAsync(Connection);
}

[Collection("engine")]
public class DeviceTests(DeviceFixture device) : IClassFixture<DeviceFixture>
{
    string Serial => device.Serial;

    [Fact]
    public async Task InstallsApksAndBundlesAndExplainsFailures()
    {
        var folder = TestHome.NewFolder();
        // The local function named File hides System.IO.File inside this test, which is why the
        // write uses the full name.
        string File(string name, byte[] data)
        {
            var path = Path.Combine(folder, name);
            System.IO.File.WriteAllBytes(path, data);
            return path;
        }
        // A zip whose only entry is AndroidManifest.xml is accepted as an APK here.
        var apk = Stubs.Zip(("AndroidManifest.xml", [1]));

        // Null means success, and the package name comes out as the file name without .apk.
        Assert.Null(await Engine.InstallAsync(Serial, File("com.race.apk", apk)));
        // The .xapk bundle holds a manifest.json next to the APK it installs.
        Assert.Null(await Engine.InstallAsync(Serial, File("bundle.xapk", Stubs.Zip(("manifest.json", [1]), ("com.split.apk", apk)))));
        Assert.True(await Engine.IsPackageInstalledAsync(Serial, "com.race"));
        Assert.True(await Engine.IsPackageInstalledAsync(Serial, "com.split"));
        // A prefix of an installed package name does not count as installed.
        Assert.False(await Engine.IsPackageInstalledAsync(Serial, "com.ra"));

        // Three bad inputs each return their own message: an .apks with no APK entry, an .apk that
        // is not a zip, and an .xapk that can't be unzipped. The expected texts go through L.T, so
        // the check holds in any language.
        Assert.Equal(L.T("묶음 안에 APK 가 없습니다."), await Engine.InstallAsync(Serial, File("empty.apks", Stubs.Zip(("toc.pb", [1])))));
        Assert.Equal(L.T("올바른 APK 파일이 아닙니다."), await Engine.InstallAsync(Serial, File("com.text.apk", "text"u8.ToArray())));
        Assert.Equal(L.T("압축을 풀지 못했습니다."), await Engine.InstallAsync(Serial, File("broken.xapk", "text"u8.ToArray())));
    }

    [Fact]
    public async Task PreinstallPutsRecommendedGamesOnOnce()
    {
        var apk = Stubs.Zip(("AndroidManifest.xml", [1]));
        // Returns the APK bytes only for /pre.apk and null for any other path.
        using var server = new LoopbackServer(request => request.Url!.AbsolutePath == "/pre.apk" ? apk : null);
        // One ad whose APK can be fetched, one whose address the server doesn't serve, and one
        // limited to the mac platform.
        var set = new AdSet
        {
            Ads =
            [
                new Ad { Slot = "preinstall", Title = "Pre", Package = "com.pre", Apk = new Uri(server.Address, "pre.apk").ToString() },
                new Ad { Slot = "preinstall", Title = "Gone", Package = "com.gone", Apk = new Uri(server.Address, "gone.apk").ToString() },
                new Ad { Slot = "preinstall", Title = "Mac", Package = "com.mac", Apk = new Uri(server.Address, "pre.apk").ToString(), Platforms = ["mac"] },
            ],
        };

        // Only the ad that was actually installed comes back.
        Assert.Equal(["Pre"], (await Preinstall.RunAsync(Serial, set)).Select(ad => ad.Title));
        Assert.True(await Engine.IsPackageInstalledAsync(Serial, "com.pre"));
        Assert.False(await Engine.IsPackageInstalledAsync(Serial, "com.mac"));
        // A game the user removed is not put back.
        Stubs.Adb(Serial, "shell", "pm uninstall com.pre");
        // The second run returns no ads and installs nothing.
        Assert.Empty(await Preinstall.RunAsync(Serial, set));
        Assert.False(await Engine.IsPackageInstalledAsync(Serial, "com.pre"));
    }

    [Fact]
    public async Task DeviceActionsChangeTheDevice()
    {
        await Engine.SetRotatedAsync(Serial, true);
        // Rotating sets the user rotation to lock 1.
        Assert.Equal("lock 1", Stubs.Adb(Serial, "shell", "wm", "user-rotation"));

        Stubs.Adb(Serial, "emu", "sensor", "set", "acceleration", "1:2:3");
        // Shake must leave the acceleration as it was set just before.
        await Engine.ShakeAsync(Serial);
        Assert.StartsWith("acceleration = 1:2:3", Stubs.Adb(Serial, "emu", "sensor", "get", "acceleration"));

        // Each mute and airplane call returns the state it leaves behind.
        Assert.True(await Engine.ToggleMuteAsync(Serial));
        Assert.True(await Engine.SetMutedAsync(Serial, true));
        Assert.False(await Engine.SetMutedAsync(Serial, false));
        Assert.True(await Engine.ToggleAirplaneAsync(Serial));
        Assert.False(await Engine.ToggleAirplaneAsync(Serial));

        await Engine.SetLocationAsync(Serial, new GeoPoint(37.5, 126.9));
        // The location file holds longitude before latitude.
        Assert.Equal("126.9 37.5", File.ReadAllText(Path.Combine(Stubs.State(Serial), "location")).Trim());
        Assert.True(await Engine.CleanMemoryAsync(Serial) >= 0);
        Assert.Equal(0, await Engine.CameraCountAsync(Serial));

        Assert.False(await Engine.IsVibratingAsync(Serial));
        // Starts a 60000 ms vibration, so IsVibratingAsync sees one in progress.
        Stubs.Adb(Serial, "shell", "cmd vibrator_manager synced oneshot 60000");
        Assert.True(await Engine.IsVibratingAsync(Serial));

        await Engine.SetLocaleAsync(Serial, "fr-FR");
        // A locale holding a space and a trailing command is not applied, so the locale stays at
        // fr-FR.
        await Engine.SetLocaleAsync(Serial, "de DE; reboot");
        Assert.Equal("fr-FR", await Engine.CurrentLocaleAsync(Serial));

        // The launcher stays in front until another activity starts.
        Assert.Equal("com.android.launcher3", await Engine.ForegroundPackageAsync(Serial));
        Stubs.Adb(Serial, "shell", "am start -n com.race/.Main");
        Assert.Equal("com.race", await Engine.ForegroundPackageAsync(Serial));
    }

    [Fact]
    public async Task FilesMoveBetweenThePcAndTheDevice()
    {
        var sdcard = Path.Combine(Stubs.State(Serial), "sdcard");
        var file = Path.Combine(TestHome.NewFolder(), "notes.txt");
        File.WriteAllText(file, "hi");
        // The pushed file lands in /sdcard/Download under its own name.
        Assert.True(await Engine.PushDownloadAsync(Serial, file));
        Assert.Equal("hi", File.ReadAllText(Path.Combine(sdcard, "Download", "notes.txt")));

        Directory.CreateDirectory(Engine.SharedFolder);
        File.WriteAllText(Path.Combine(Engine.SharedFolder, "from-pc.txt"), "pc");
        Stubs.Adb(Serial, "shell", "mkdir -p /sdcard/Download/Aircade && echo phone > /sdcard/Download/Aircade/from-phone.txt");
        // Syncing copies files both ways between SharedFolder and /sdcard/Download/Aircade.
        await Engine.SyncSharedFolderAsync(Serial);
        Assert.Equal("pc", File.ReadAllText(Path.Combine(sdcard, "Download", "Aircade", "from-pc.txt")));
        Assert.Equal("phone", File.ReadAllText(Path.Combine(Engine.SharedFolder, "from-phone.txt")).Trim());

        Stubs.Adb(Serial, "shell", "mkdir -p /sdcard/DCIM && echo jpg > /sdcard/DCIM/shot.jpg");
        await Engine.PullMediaAsync(Serial);
        // Pulled media keep their folder, so DCIM/shot.jpg arrives under MediaFolder/DCIM.
        Assert.True(File.Exists(Path.Combine(Engine.MediaFolder, "DCIM", "shot.jpg")));

        var videos = TestHome.NewFolder();
        var recorder = new ScreenRecorder(Serial, videos);
        recorder.Start();
        await Task.Delay(1000);
        // After about a second of recording, StopAsync returns 1 and the folder holds one
        // non-empty .webm.
        Assert.Equal(1, await recorder.StopAsync());
        Assert.True(new FileInfo(Directory.GetFiles(videos, "*.webm").Single()).Length > 0);
    }
}
