/*
 * Tests SdkInstaller against an in-memory repository. Planning picks the stable Windows package
 * for each path from two listings, and installing downloads, checks and unpacks each archive. A
 * damaged archive is refused, while a partial download resumes where it stopped. The handler
 * records each byte range asked for, so the resume test can check the offset.
 */
using System.Net;
using System.Security.Cryptography;

namespace Dravitix.Tests;

public class SdkInstallerTests
{
    /// <summary>Serves the repository listings and archives by address, honouring a byte range.</summary>
    sealed class Repository(Dictionary<string, byte[]> files) : HttpMessageHandler
    {
        public readonly List<string> Ranges = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            // Files are looked up by full address, and any other address gets 404.
            if (!files.TryGetValue(request.RequestUri!.ToString(), out var body))
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
            // Only the start of the first range is used, and the body is sent from that offset
            // with 206.
            var from = request.Headers.Range?.Ranges.First().From;
            if (from is { } start) Ranges.Add($"{start}-");
            return Task.FromResult(new HttpResponseMessage(from is null ? HttpStatusCode.OK : HttpStatusCode.PartialContent)
            {
                Content = new ByteArrayContent(body[(int)(from ?? 0)..]),
            });
        }
    }

    /// <summary>
    /// Lowercase hex, matching the checksum form written into the listings.
    /// </summary>
    static string Sha1(byte[] data) => Convert.ToHexString(SHA1.HashData(data)).ToLowerInvariant();

    static string Package(string path, int major, string url, byte[] zip, string channel = "channel-0", string os = "windows") => $"""
        <remotePackage path="{path}"><revision><major>{major}</major></revision><channelRef ref="{channel}"/>
          <archives><archive><complete><size>{zip.Length}</size><checksum>{Sha1(zip)}</checksum><url>{url}</url></complete>
          <host-os>{os}</host-os></archive></archives></remotePackage>
        """;

    /// <summary>
    /// channel-0 is stable and channel-3 is canary, and packages refer to a channel by its id.
    /// </summary>
    static string Listing(params string[] packages) =>
        $"""<sdk:repository xmlns:sdk="x"><channel id="channel-0">stable</channel><channel id="channel-3">canary</channel>{string.Concat(packages)}</sdk:repository>""";

    static readonly byte[] Emulator = Stubs.Zip(("emulator/emulator", [1]));
    static readonly byte[] Tools = Stubs.Zip(("platform-tools/adb", [2]));
    static readonly byte[] Image = Stubs.Zip(("x86_64/build.prop", [3]));

    /// <summary>
    /// Of the emulator packages, only 35 is stable and for Windows, so only its archive is served:
    /// 36 is canary and 37 is Linux. Passing image serves other bytes at image.zip while the
    /// listing keeps the real image's size and checksum.
    /// </summary>
    static Repository Serve(byte[]? image = null) => new(new()
    {
        [SdkManifest.MainManifest] = System.Text.Encoding.UTF8.GetBytes(Listing(
            Package("emulator", 35, "emulator-35.zip", Emulator),
            Package("emulator", 36, "emulator-36.zip", Tools, channel: "channel-3"),
            Package("emulator", 37, "emulator-37.zip", Tools, os: "linux"),
            Package("platform-tools", 36, "tools.zip", Tools))),
        [SdkManifest.ImageManifest] = System.Text.Encoding.UTF8.GetBytes(Listing(
            Package(SdkManifest.ImagePath, 9, "image.zip", Image))),
        [SdkManifest.RepositoryRoot + "emulator-35.zip"] = Emulator,
        [SdkManifest.RepositoryRoot + "tools.zip"] = Tools,
        [SdkManifest.ImageRoot + "image.zip"] = image ?? Image,
    });

    [Fact]
    public async Task PlansTheStableWindowsBuildsAndInstallsThem()
    {
        var root = TestHome.NewFolder();
        var installer = new SdkInstaller(new HttpClient(Serve()), root);
        var plan = await installer.PlanAsync();
        Assert.Equal(["emulator", "platform-tools", "system-images/android-36/google_apis_playstore/x86_64"], plan.Select(p => p.directory));
        // Revision major 35 becomes version 35.0.0.
        Assert.Equal(new Version(35, 0, 0), plan[0].package.Revision);

        var steps = new List<InstallProgress>();
        await installer.InstallAsync(plan, new SyncProgress(steps.Add));
        Assert.True(File.Exists(Path.Combine(root, "emulator", "emulator")));
        Assert.True(File.Exists(Path.Combine(root, Engine.ImageRelativePath, "build.prop")));
        // The download folder is gone after a successful install.
        Assert.False(Directory.Exists(Path.Combine(root, ".downloads")));
        // The last progress report counts every byte of the planned packages.
        Assert.Equal(plan.Sum(p => p.package.Size), steps[^1].Done);
    }

    [Fact]
    public async Task RefusesADamagedArchiveAndResumesAPartialOne()
    {
        var root = TestHome.NewFolder();
        // image.zip serves the tools zip, whose bytes don't match the listed checksum.
        var damaged = new SdkInstaller(new HttpClient(Serve(image: Tools)), root);
        var plan = await damaged.PlanAsync();
        await Assert.ThrowsAsync<InvalidDataException>(() => damaged.InstallAsync(plan, new SyncProgress(_ => { })));
        // The failed download leaves no .part file behind, though the .downloads folder itself
        // remains.
        Assert.Empty(Directory.GetFiles(Path.Combine(root, ".downloads"), "*.part"));

        var repository = Serve();
        var file = Path.Combine(root, "image.zip");
        File.WriteAllBytes(file + ".part", Image[..100]);
        // plan[2] is the system image, and the .part file already holds its first 100 bytes.
        await new SdkInstaller(new HttpClient(repository), root).DownloadAsync(plan[2].package, file, _ => { });
        // Exactly one ranged request is made, starting at byte 100.
        Assert.Equal(["100-"], repository.Ranges);
        Assert.Equal(Image, File.ReadAllBytes(file));
    }

    /// <summary>Reports on the calling thread, so the last report is in before InstallAsync returns.</summary>
    sealed class SyncProgress(Action<InstallProgress> report) : IProgress<InstallProgress>
    {
        public void Report(InstallProgress value) => report(value);
    }
}
