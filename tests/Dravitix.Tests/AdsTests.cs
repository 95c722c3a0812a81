using System.Net;
using System.Text;

namespace Dravitix.Tests;

/// <summary>A loopback HTTP server that answers every request with the body the test gives it.</summary>
sealed class LoopbackServer : IDisposable
{
    readonly HttpListener listener = new();
    public readonly Uri Address;

    public LoopbackServer(Func<HttpListenerRequest, byte[]?> answer)
    {
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Address = new Uri($"http://127.0.0.1:{port}/");
        listener.Prefixes.Add(Address.ToString());
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var body = answer(context.Request);
                context.Response.StatusCode = body is null ? 404 : 200;
                if (body is not null) await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
    }

    public void Dispose() => listener.Close();
}

public class AdsTests
{
    [Fact]
    public async Task RefreshCachesANewerFeedAndIgnoresTheSameVersion()
    {
        var feed = """{"version":3,"ads":[{"slot":"splash","title":"Race"}]}""";
        using var server = new LoopbackServer(request => request.Url!.AbsolutePath == "/" ? Encoding.UTF8.GetBytes(feed) : null);

        var fresh = await Ads.RefreshAsync(2, server.Address);
        Assert.Equal("Race", fresh!.Ads.Single().Title);
        Assert.Equal(3, Ads.Load().Version);
        Assert.Null(await Ads.RefreshAsync(3, server.Address));
        Assert.Null(await Ads.RefreshAsync(0, new Uri(server.Address, "missing")));
    }

    [Fact]
    public void SlotsPlatformsAndTheDailyPromoCap()
    {
        var set = new AdSet
        {
            Ads =
            [
                new Ad { Slot = "promo", Title = "any" },
                new Ad { Slot = "promo", Title = "mac", Platforms = ["mac"] },
                new Ad { Slot = "promo", Title = "win", Platforms = ["windows", "mac"] },
                new Ad { Slot = "splash", Title = "splash" },
            ],
        };
        var promo = Ads.ForSlot(set, "promo", "windows");
        Assert.Equal(["any", "win"], promo.Select(a => a.Title));
        Assert.Equal(promo.ToHashSet(), Ads.Rotation(promo).ToHashSet());
        Assert.Contains(Ads.Pick(promo, new Random(1)), promo);
        Assert.Null(Ads.Pick([], null));

        var rules = new AdRules { PromoMaxPerDay = 2 };
        var day = new DateTime(2026, 5, 1);
        Assert.True(Ads.PromoAllowed(rules, day));
        Ads.RecordPromo(day);
        Ads.RecordPromo(day);
        Assert.False(Ads.PromoAllowed(rules, day));
        Assert.True(Ads.PromoAllowed(null, day));
        Assert.True(Ads.PromoAllowed(rules, day.AddDays(1)));
        Ads.RecordPromo(day.AddDays(1));
        Assert.True(Ads.PromoAllowed(rules, day.AddDays(1)));
    }

    [Fact]
    public void InquiryLinksCarryTheirSource()
    {
        Assert.Equal("?from=settings", AdInquiry.Page("settings").Query);
        var mail = AdInquiry.Mail("1.2.3");
        Assert.Equal("mailto", mail.Scheme);
        Assert.Contains(AdInquiry.Email, mail.ToString());
        Assert.Contains("1.2.3", Uri.UnescapeDataString(mail.Query));
    }

    static readonly HostLimits Host = new(8, 16384);
    static readonly EngineSettings Current = new(new DeviceProfile(2, 2048, 1280, 720, 320, 60), GraphicsMode.Automatic, false);
    static readonly CompatContext Game = new("com.race", "automatic", "1.0.0", 16384, 8, "Mesa");

    [Fact]
    public void AdviceComesFromTheFirstMatchingRuleThatChangesSomething()
    {
        var set = CompatRules.Parse("""
        {"version":1,"rules":[
          {"id":"other","when":{"package":"com.other"},"do":{"graphics":"software"}},
          {"id":"same","when":{"package":"com.race"},"do":{"memoryMB":2048}},
          {"id":"race","when":{"package":"com.race","minMemoryMB":8192},"do":{"graphics":"software","memoryMB":4096}},
          {"id":"note","when":{"package":"com.note"},"do":{"message":"Use the keyboard."}}
        ]}
        """)!;

        var advice = CompatRules.Advice(set, Game, Current, Host)!;
        Assert.Equal("race", advice.RuleId);
        Assert.Equal(Current with { Graphics = GraphicsMode.Software, Device = Current.Device with { MemoryMB = 4096 } }, advice.Settings);
        Assert.Contains("4096", advice.Message);

        Assert.Null(CompatRules.Advice(set, Game with { Package = "com.none" }, Current, Host));
        var note = CompatRules.Advice(set, Game with { Package = "com.note" }, Current, Host)!;
        Assert.Equal(("note", "Use the keyboard.", (EngineSettings?)null), (note.RuleId, note.Message, note.Settings));
        Assert.Empty(CompatRules.Load(Path.Combine(AppContext.BaseDirectory, "compat", "rules.json"), "none").Rules);
    }
}
