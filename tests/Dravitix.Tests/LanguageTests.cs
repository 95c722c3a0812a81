/*
 * Checks the translation tables shipped in the i18n folder. English lookups must work, Korean must
 * return the source text, every offered language must carry English's keys and placeholders, and
 * L.Init must change what L.T returns.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dravitix.Tests;

// L.Init switches the language of the whole process, so these run apart from the parallel tests.
[Collection("engine")]
public class LanguageTests
{
    [Fact]
    public void ShippedEnglishServesEnglishAndKoreanServesTheSource()
    {
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "i18n"), L.Directory);
        // One text from the core, one from a window, one composite format.
        Assert.Equal("Rotate screen", L.Lookup("화면 회전", "en"));
        Assert.Equal("Drop here to install", L.Lookup("여기에 놓으면 설치합니다", "en"));
        Assert.Equal("Installing {0}…", L.Lookup("{0} 설치 중…", "en"));
        // Korean returns the key unchanged, since the keys are the source text.
        Assert.Equal("화면 회전", L.Lookup("화면 회전", "ko"));
    }

    [Fact]
    public void EveryOfferedLanguageShipsEveryTextWithItsPlaceholders()
    {
        static Dictionary<string, string> Read(string code)
            => JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(L.Directory!, code + ".json")))!;
        // Placeholders such as {0} or {1:N0} are compared after sorting, so a translation may put
        // them in another order.
        static string[] Holes(string text) => [.. Regex.Matches(text, @"\{\d+(:[^}]*)?\}").Select(m => m.Value).Order()];
        var english = Read("en");
        foreach (var (code, _) in L.Supported.Where(s => s.Code != "ko"))
        {
            var table = Read(code);
            // Every non-Korean table must have exactly the keys of the English one.
            Assert.Equal(english.Keys.Order(), table.Keys.Order());
            foreach (var (key, text) in table)
                Assert.True(Holes(key).SequenceEqual(Holes(text)), $"{code}: {text}");
        }

        // The current language is saved so the finally block can restore it, and later tests don't
        // see French.
        var before = L.Current;
        L.Init("fr");
        try { Assert.Equal("Faire pivoter l’écran", L.T("화면 회전")); }
        finally { L.Init(before); }
    }
}
