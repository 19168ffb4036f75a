using System.Globalization;
using System.Resources;
using LifeLog.Windows.Core;

namespace LifeLog.Windows.Tests;

public class CoreTests
{
    [Fact]
    public void LanguagePicksTextsAndFallsBackToEnglish()
    {
        Assert.Equal("ru", UiText.Resolve("ru", CultureInfo.GetCultureInfo("en-US")).Name);
        Assert.Equal("en", UiText.Resolve("en", CultureInfo.GetCultureInfo("ru-RU")).Name);
        Assert.Equal("ru", UiText.Resolve("system", CultureInfo.GetCultureInfo("ru-RU")).Name);
        Assert.Equal("en", UiText.Resolve("system", CultureInfo.GetCultureInfo("de-DE")).Name);
        Assert.Equal("Stop", UiText.Resources.GetString("Stop", CultureInfo.GetCultureInfo("en")));
        Assert.Equal("Остановить", UiText.Resources.GetString("Stop", CultureInfo.GetCultureInfo("ru")));
        Assert.Throws<MissingManifestResourceException>(() => UiText.Get("NoSuchKey"));
    }

    [Fact]
    public void EveryNeutralKeyIsTranslated()
    {
        var neutral = UiText.Resources.GetResourceSet(CultureInfo.InvariantCulture, true, false)!;
        var russian = UiText.Resources.GetResourceSet(CultureInfo.GetCultureInfo("ru"), true, false)!;
        var missing = neutral.Cast<System.Collections.DictionaryEntry>().Select(e => (string)e.Key).Where(k => russian.GetString(k) is null);
        Assert.Empty(missing);
        Assert.True(neutral.Cast<object>().Count() > 50);
    }

    [Theory]
    [InlineData("https://journal.example/api", "https://journal.example/api/")]
    [InlineData("http://127.0.0.1:5080", "http://127.0.0.1:5080/")]
    [InlineData("http://localhost:5080/", "http://localhost:5080/")]
    [InlineData("http://journal.example/", null)]
    [InlineData("https://user:secret@journal.example/", null)]
    [InlineData("https://journal.example/?a=1", null)]
    [InlineData("https://journal.example/#top", null)]
    public void EndpointRules(string text, string? expected)
    {
        if (expected is null) Assert.Throws<ArgumentException>(() => DeliveryClient.ValidateEndpoint(text));
        else Assert.Equal(expected, DeliveryClient.ValidateEndpoint(text).AbsoluteUri);
    }
}
