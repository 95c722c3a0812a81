using System.Globalization;
using System.Text.Json;

namespace Dravitix;

/// <summary>광고 묶음 — 마지막으로 받아 둔 것을 쓰고, 새 판이 있으면 받아 둔다.</summary>
public static class Ads
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>광고 묶음을 내려주는 주소.</summary>
    public static readonly Uri Feed = new("https://vendor.example/aircade/ads.json");

    private static string CacheFile => Path.Combine(Engine.DataDir, "ads.json");
    private static string PromoFile => Path.Combine(Engine.DataDir, "promo-count.txt");

    /// <summary>받아 둔 묶음. 없거나 못 읽으면 빈 묶음.</summary>
    public static AdSet Load()
    {
        try { return Parse(File.ReadAllText(CacheFile)) ?? new AdSet(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return new AdSet(); }
    }

    private static AdSet? Parse(string json)
    {
        try { return JsonSerializer.Deserialize<AdSet>(json, Json); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// 새 묶음을 받는다. current보다 새 판이면 받아 둔 뒤 돌려주고, 아니면 null.
    /// 받지 못해도 null — 광고가 앱을 멈추게 하지 않는다.
    /// </summary>
    public static async Task<AdSet?> RefreshAsync(int current, Uri? feed = null)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var body = await http.GetStringAsync(feed ?? Feed);
            // The body is saved only once it parses and is newer, so Load never reads a broken
            // cache.
            if (Parse(body) is not { } set || set.Version <= current) return null;
            Directory.CreateDirectory(Engine.DataDir);
            File.WriteAllText(CacheFile, body);
            return set;
        }
        catch (HttpRequestException) { return null; }
        catch (TaskCanceledException) { return null; }
        catch (IOException) { return null; }
    }

    /// <summary>그 자리에 쓸 광고 — Platforms가 비었거나 이 플랫폼을 든 것만.</summary>
    public static List<Ad> ForSlot(AdSet set, string slot, string platform) =>
        set.Ads.Where(ad => ad.Slot == slot && (ad.Platforms is null || ad.Platforms.Contains(platform))).ToList();

    /// <summary>스플래시가 돌려 보일 순서 — 매번 섞는다.</summary>
    public static List<Ad> Rotation(List<Ad> ads)
    {
        var order = ads.ToArray();
        Random.Shared.Shuffle(order);
        return [.. order];
    }

    /// <summary>하나를 고른다. 없으면 null. random이 null이면 공용 Random.</summary>
    public static Ad? Pick(List<Ad> ads, Random? random) =>
        ads.Count == 0 ? null : ads[(random ?? Random.Shared).Next(ads.Count)];

    /// <summary>오늘 보인 프로모가 하루 한도에 닿았으면 false. 한도가 없으면 늘 true.</summary>
    public static bool PromoAllowed(AdRules? rules, DateTime? today = null) =>
        rules?.PromoMaxPerDay is not { } max || PromoCount(today ?? DateTime.Today) < max;

    /// <summary>오늘 프로모 하나를 센다.</summary>
    public static void RecordPromo(DateTime? today = null)
    {
        var day = today ?? DateTime.Today;
        try
        {
            Directory.CreateDirectory(Engine.DataDir);
            File.WriteAllText(PromoFile, $"{Day(day)} {PromoCount(day) + 1}");
        }
        catch (IOException) { }
    }

    /// <summary>The count is kept with its day, so a file from another day counts as zero.</summary>
    private static int PromoCount(DateTime day)
    {
        try
        {
            var parts = File.ReadAllText(PromoFile).Split(' ');
            return parts.Length == 2 && parts[0] == Day(day) && int.TryParse(parts[1], out var n) ? n : 0;
        }
        catch (IOException) { return 0; }
    }

    private static string Day(DateTime day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}

/// <summary>광고 문의 — 안내 페이지와 메일.</summary>
public static class AdInquiry
{
    public const string Email = "contact@studio.example";

    /// <summary>광고 안내 페이지. from은 어느 자리에서 왔는지.</summary>
    public static Uri Page(string from) =>
        new("https://vendor.example/aircade/advertise?from=" + Uri.EscapeDataString(from));

    /// <summary>문의 메일 — 제목에 앱 버전을 담는다.</summary>
    public static Uri Mail(string version) =>
        new($"mailto:{Email}?subject=" + Uri.EscapeDataString(L.F($"광고 문의 (Aircade {version})")));
}

/// <summary>추천 게임을 미리 깔아 둔다. 한 번 깐 것은 적어 두어, 사용자가 지운 게임을 다시 깔지 않는다.</summary>
public static class Preinstall
{
    private static string HandledFile => Path.Combine(Engine.DataDir, "preinstalled.txt");

    /// <summary>이번에 깐 광고들.</summary>
    public static async Task<List<Ad>> RunAsync(string serial, AdSet set)
    {
        var installed = new List<Ad>();
        var handled = File.Exists(HandledFile) ? File.ReadAllLines(HandledFile).ToHashSet() : [];
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        foreach (var ad in Ads.ForSlot(set, "preinstall", "windows"))
        {
            if (ad.Package is not { } package || ad.Apk is not { } apk || handled.Contains(package)) continue;
            if (await Engine.IsPackageInstalledAsync(serial, package)) continue;
            var folder = Directory.CreateTempSubdirectory("dravitix-preinstall-").FullName;
            try
            {
                // InstallAsync tells an APK from a bundle by its extension.
                var file = Path.Combine(folder, package + ".apk");
                await File.WriteAllBytesAsync(file, await http.GetByteArrayAsync(apk));
                if (await Engine.InstallAsync(serial, file) is not null) continue;
                File.AppendAllLines(HandledFile, [package]);
                installed.Add(ad);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or UriFormatException) { }
            finally { Directory.Delete(folder, true); }
        }
        return installed;
    }
}
