using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dravitix;

// 기기 스펙(해상도·DPI·프레임·코어·메모리)을 고를 때 보여 줄 선택지입니다.
// 이 호스트에서 실제로 정할 수 있는 범위만 보여 줍니다.

// 지원하는 해상도 하나입니다.
public sealed record Resolution(int Width, int Height)
{
    public static readonly IReadOnlyList<Resolution> All =
    [
        new(960, 540),     // 가로
        new(1280, 720),
        new(1600, 900),
        new(1920, 1080),
        new(2560, 1440),
        new(540, 960),     // 세로
        new(720, 1280),
        new(1080, 1920),
    ];

    public bool IsPortrait => Height > Width;
    public string Title => L.F($"{Width} × {Height} ({(IsPortrait ? L.T("세로") : L.T("가로"))})");

    // 짧은 쪽 길이의 4/9를 DPI로 씁니다.
    public int MatchingDpi => Math.Min(Width, Height) * 4 / 9;
}

// 호스트 컴퓨터가 지금 빌려줄 수 있는 코어·메모리의 범위입니다. 호스트를 다 쓰지 않도록 두 코어·4 GB를
// 남겨 두고 그 안에서 정하며, 고를 수 없을 만큼 호스트가 작으면 가장 작은 한 점을 둡니다.
public sealed record HostLimits(int Processors, int MemoryMB)
{
    public static HostLimits Current => new(Environment.ProcessorCount,
        (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024)));

    /// <summary>
    /// With 8 processors this gives 6 and with 3 it gives 2; with 1 processor it gives 1, because
    /// the result never exceeds the host's count.
    /// </summary>
    public int MaxCores => Math.Min(Math.Max(2, Processors - 2), Math.Max(Processors, 1));
    public IReadOnlyList<int> CoreOptions =>
        MaxCores < 2 ? [MaxCores] : Enumerable.Range(2, MaxCores - 1).ToList();
    public IReadOnlyList<int> MemoryOptions
    {
        get
        {
            // With 16384 MB available, the choices go up to 12288, leaving 4096 MB for the host.
            var options = DeviceProfile.MemoryChoices.Where(m => m <= MemoryMB - 4096).ToList();
            return options.Count > 0 ? options : [DeviceProfile.MemoryChoices[0]];
        }
    }
}

// 기기 하나의 스펙입니다. 코어·메모리는 호스트 한계(HostLimits) 안의 선택지이고, 해상도·DPI·프레임은
// 지원 목록에서 고릅니다.
public sealed record DeviceProfile(int Cores, int MemoryMB, int Width, int Height, int Dpi, int Fps)
{
    // 새로 만들 기기는 1280×720·320 dpi·60 fps에 엔진이 권하는 코어·메모리로 만들고 한계 안으로 맞춥니다.
    public static DeviceProfile Standard(HostLimits limits) => new DeviceProfile(
        Engine.CpuCores(limits.Processors), Engine.RamMegabytes(limits.MemoryMB * 1024L * 1024L),
        Engine.DefaultScreenWidth, Engine.DefaultScreenHeight, 320, 60).Validated(limits);

    // 저장된 값은 만든 당시의 한계에 맞춘 것이므로 지금의 한계 안으로 다시 들게 하고,
    // 목록에 없는 값은 기본값으로 바꿉니다.
    public DeviceProfile Validated(HostLimits limits)
    {
        var resolution = Dravitix.Resolution.All.Contains(Resolution)
            ? Resolution : new(Engine.DefaultScreenWidth, Engine.DefaultScreenHeight);
        // This takes the largest option not above the saved value; if the saved value is below
        // every option, the smallest option is used.
        int memory = limits.MemoryOptions.LastOrDefault(m => m <= MemoryMB);
        return new(
            Math.Min(Math.Max(Cores, limits.CoreOptions[0]), limits.MaxCores),
            memory > 0 ? memory : limits.MemoryOptions[0],
            resolution.Width, resolution.Height,
            DpiChoices.Contains(Dpi) ? Dpi : resolution.MatchingDpi,
            FpsChoices.Contains(Fps) ? Fps : 60);
    }
    /// <summary>
    /// The resolution is derived from Width and Height, so it is not written as a separate JSON
    /// field.
    /// </summary>
    [JsonIgnore]
    public Resolution Resolution => new(Width, Height);

    public static readonly IReadOnlyList<int> MemoryChoices = [2048, 3072, 4096, 6144, 8192, 12288, 16384];   // MB
    public static readonly IReadOnlyList<int> DpiChoices = [160, 240, 320, 400, 480, 640];
    public static readonly IReadOnlyList<int> FpsChoices = [30, 60, 90, 120];
}
