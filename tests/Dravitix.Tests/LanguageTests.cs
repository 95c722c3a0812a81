namespace Dravitix.Tests;

public class LanguageTests
{
    [Fact]
    public void ShippedEnglishServesEnglishAndTheOtherLanguagesButKorean()
    {
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "i18n"), L.Directory);
        // One text from the core, one from a window, one composite format.
        foreach (var language in new[] { "en", "fr" })
        {
            Assert.Equal("Rotate screen", L.Lookup("화면 회전", language));
            Assert.Equal("Drop here to install", L.Lookup("여기에 놓으면 설치합니다", language));
            Assert.Equal("Installing {0}…", L.Lookup("{0} 설치 중…", language));
        }
        Assert.Equal("화면 회전", L.Lookup("화면 회전", "ko"));
    }
}
