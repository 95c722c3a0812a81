/*
 * Reads the Android SDK repository manifests, picks the newest stable archive of each needed
 * package for the host OS and architecture, then downloads, verifies and unpacks it under the SDK
 * root. PlanAsync runs first and pairs each package with a target subfolder; InstallAsync takes
 * that list. Each download resumes from a .part file, is checked against the manifest's SHA-1, and
 * only then is renamed to its final zip name. Extraction goes through a staging folder, so the
 * destination appears in a single move. A destination folder that already exists counts as
 * installed and is skipped.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace Dravitix;

// 안드로이드 SDK Repository 의 XML 에서 이 프로그램이 쓰는 패키지를 찾습니다.
public static class SdkManifest
{
    public const string RepositoryRoot = "https://dl.google.com/android/repository/";
    public const string MainManifest = RepositoryRoot + "repository2-3.xml";
    public const string ImageRoot = RepositoryRoot + "sys-img/google_apis_playstore/";
    public const string ImageManifest = ImageRoot + "sys-img2-3.xml";
    public const string ImagePath = "system-images;android-36;google_apis_playstore;x86_64";

    // 패키지와 채널을 찾고, 윈도우용 완성(complete) 압축 파일 중 가장 최신의 것을 고릅니다.
    public static SdkPackage? Find(
        string xml, string path, string baseUrl, string hostOs = "windows", string hostArch = "x64")
    {
        var root = XDocument.Parse(xml).Root!;
        // This is the id of the channel whose text is "stable". A package whose channelRef names
        // another channel is skipped below, and a package with no channelRef is kept.
        string? stable = root.Elements().Where(e => e.Name.LocalName == "channel" &&
                e.Value == "stable").Select(e => (string?)e.Attribute("id")).FirstOrDefault();
        SdkPackage? best = null;
        foreach (var remote in root.Elements().Where(e => e.Name.LocalName == "remotePackage" &&
                     (string?)e.Attribute("path") == path))
        {
            string? channelRef = (string?)Child(remote, "channelRef")?.Attribute("ref");
            if (channelRef is not null && channelRef != stable) continue;   // 미리보기 버전

            // Missing revision parts become 0, so a revision with only major 35 and minor 1 parses
            // as 35.1.0 and still compares correctly against 35.1.2.
            Version version = ParseRevision(Child(remote, "revision"));
            foreach (var archive in Child(remote, "archives")?.Elements() ?? [])
            {
                string? os = Child(archive, "host-os")?.Value, arch = Child(archive, "host-arch")?.Value;
                // An archive that names no host-os or no host-arch matches any host.
                if (os is not null && os != hostOs) continue;
                if (arch is not null && arch != hostArch) continue;
                var complete = Child(archive, "complete");
                string? url = Child(complete, "url")?.Value, checksum = Child(complete, "checksum")?.Value;
                if (url is null || checksum is null) continue;
                // A missing or malformed size leaves 0, which only makes the progress totals
                // smaller.
                long.TryParse(Child(complete, "size")?.Value, out long size);
                // The comparison is strictly greater, so among archives with equal revisions the
                // first one listed wins. A relative url is resolved against baseUrl, and an
                // absolute url replaces it.
                if (best is null || version > best.Revision)
                    best = new SdkPackage(path, version, new Uri(new(baseUrl), url).ToString(), checksum, size);
            }
        }
        return best;
    }

    /// <summary>
    /// Elements are matched by local name, so namespace prefixes in the manifest don't matter. A
    /// null parent yields null, which lets nested Child calls fall through without checks.
    /// </summary>
    static XElement? Child(XElement? parent, string name) =>
        parent?.Elements().FirstOrDefault(e => e.Name.LocalName == name);

    static Version ParseRevision(XElement? revision)
    {
        int Part(string name) => int.TryParse(Child(revision, name)?.Value, out int v) ? v : 0;
        return new(Part("major"), Part("minor"), Part("micro"));
    }
}

public sealed record InstallProgress(string Step, long Done, long Total);

// 설치에 필요한 패키지들을 받아(이어받기) 확인하고 SDK 폴더에 풀어 둡니다.
public sealed class SdkInstaller(HttpClient http, string sdkRoot)
{
    // 설치 전에 받을 패키지와 크기를 먼저 알아냅니다.
    public async Task<IReadOnlyList<(SdkPackage package, string directory)>> PlanAsync(
        CancellationToken cancel = default)
    {
        string main = await http.GetStringAsync(SdkManifest.MainManifest, cancel);
        string image = await http.GetStringAsync(SdkManifest.ImageManifest, cancel);
        // ToList evaluates the items in order and throws at the first package not found, naming it
        // by its target directory.
        return new (SdkPackage? package, string directory)[]
        {
            (SdkManifest.Find(main, "emulator", SdkManifest.RepositoryRoot), "emulator"),
            (SdkManifest.Find(main, "platform-tools", SdkManifest.RepositoryRoot), "platform-tools"),
            (SdkManifest.Find(image, SdkManifest.ImagePath, SdkManifest.ImageRoot),
                "system-images/android-36/google_apis_playstore/x86_64"),
        }.Select(item => item.package is null
            ? throw new InvalidOperationException(L.F($"{item.directory} 를 찾을 수 없습니다."))
            : (item.package, item.directory)).ToList();
    }

    public async Task InstallAsync(IReadOnlyList<(SdkPackage package, string directory)> plan,
        IProgress<InstallProgress> progress, CancellationToken cancel = default)
    {
        string downloads = Path.Combine(sdkRoot, ".downloads");
        Directory.CreateDirectory(downloads);
        Directory.CreateDirectory(Path.Combine(sdkRoot, "platforms"));
        long total = plan.Sum(item => item.package.Size), finished = 0;
        foreach (var (package, directory) in plan)
        {
            string destination = Path.Combine(sdkRoot, directory);
            if (!Directory.Exists(destination))
            {
                // The zip is named after the package's SHA-1, so an interrupted .part from an
                // earlier run is picked up again for the same package.
                string zip = Path.Combine(downloads, package.Sha1 + ".zip");
                // This is the byte count of the packages handled before this one, which turns the
                // per-file count into an overall one. For example, with 100 MB finished and 30 MB
                // of this file received, 130 MB is reported.
                long before = finished;
                await DownloadAsync(package, zip,
                    done => progress.Report(new(L.T("내려받는 중"), before + done, total)), cancel);
                progress.Report(new(L.T("설치하는 중"), before + package.Size, total));
                await Task.Run(() => ExtractTopFolder(zip, destination, cancel), cancel);
                // 풀었으므로 지운다.
                File.Delete(zip);
            }
            finished += package.Size;   // 이미 갖춰진 것도 전체 크기에서 뺐으므로 채워 둔다
        }
        // This is reached only when every package succeeds. After a failure, the .part files stay
        // in place so the next run can resume them.
        Directory.Delete(downloads, true);
    }

    // 끊겨도 이어받습니다(.part). 다 받은 뒤 SHA-1을 확인합니다.
    public async Task DownloadAsync(SdkPackage package, string file, Action<long> onProgress,
        CancellationToken cancel = default)
    {
        string part = file + ".part";
        // The size of the existing .part file is the resume offset, and it is sent as an
        // open-ended Range header.
        long have = File.Exists(part) ? new FileInfo(part).Length : 0;
        using var request = new HttpRequestMessage(HttpMethod.Get, package.Url);
        if (have > 0) request.Headers.Range = new(have, null);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
        response.EnsureSuccessStatusCode();
        // A server that ignores Range answers 200 with the whole body. Resetting have reopens the
        // file in Create mode, so the old bytes are overwritten instead of appended.
        if (response.StatusCode != System.Net.HttpStatusCode.PartialContent) have = 0;   // 처음부터

        await using (var output = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create))
        await using (var input = await response.Content.ReadAsStreamAsync(cancel))
        {
            byte[] buffer = new byte[256 * 1024];
            for (int read; (read = await input.ReadAsync(buffer, cancel)) > 0; )
            {
                await output.WriteAsync(buffer.AsMemory(0, read), cancel);
                have += read;
                onProgress(have);
            }
        }
        string actual;
        // The hash covers the whole .part file, including bytes resumed from an earlier run. The
        // stream is closed before the file is deleted or moved.
        await using (var check = File.OpenRead(part))
            actual = Convert.ToHexString(await SHA1.HashDataAsync(check, cancel)).ToLowerInvariant();
        if (actual != package.Sha1.ToLowerInvariant())
        {
            File.Delete(part);   // 다시 내려받도록 지운다
            throw new InvalidDataException(L.F($"{package.Path} 파일이 손상되었습니다. 다시 시도해 주세요."));
        }
        // Overwriting is allowed so that a leftover zip with the same name doesn't block the
        // rename.
        File.Move(part, file, true);
    }

    // 압축 파일 맨 위의 폴더 하나만 꺼내 자리에 옮깁니다. 그러면 대상 폴더 바로 아래에
    // 필요한 파일이 놓입니다.
    public static void ExtractTopFolder(string zip, string destination, CancellationToken cancel = default)
    {
        // Extraction happens beside the destination, and any leftover staging folder from an
        // interrupted run is removed first.
        string staging = destination + ".tmp";
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        Directory.CreateDirectory(staging);
        ZipFile.ExtractToDirectory(zip, staging);
        cancel.ThrowIfCancellationRequested();
        string[] directories = Directory.GetDirectories(staging);
        // The archive must hold exactly one top-level folder and no loose files. That folder is
        // then renamed to the destination.
        if (directories.Length != 1 || Directory.GetFiles(staging).Length != 0)
            throw new InvalidDataException(L.T("압축 파일의 구조가 예상과 다릅니다."));
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // Directory.Move fails if the destination exists. InstallAsync only calls this after
        // checking that the destination is absent.
        Directory.Move(directories[0], destination);
        Directory.Delete(staging, true);
    }
}
