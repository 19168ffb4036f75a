/*
 * Picks a Russian or English UI culture and formats strings from the embedded Strings resources in
 * it; LocalizedText holds a key and arguments and resolves them only when turned into a string.
 */
using System.Globalization;
using System.Resources;

namespace LifeLog.Windows.Core;

public static class UiText
{
    private static readonly CultureInfo systemCulture = CultureInfo.CurrentUICulture;
    /// <summary>
    /// Must follow systemCulture, since static fields initialize in textual order.
    /// </summary>
    static CultureInfo culture = Resolve("system", systemCulture);
    public static CultureInfo Culture => culture;
    public static CultureInfo Resolve(string language, CultureInfo system) =>
        CultureInfo.GetCultureInfo((language is "ru" or "en" ? language : system.TwoLetterISOLanguageName) is "ru" ? "ru" : "en");
    public static void SetLanguage(string language) => culture = Resolve(language, systemCulture);
    public static string Get(string key, params object[] arguments) =>
        string.Format(Culture, Resources.GetString(key, culture) ?? throw new MissingManifestResourceException(key), arguments);
    public static ResourceManager Resources { get; } = new("LifeLog.Windows.Core.Resources.Strings", typeof(UiText).Assembly);

    public static LocalizedText Message(string key, params object[] arguments) => new(key, arguments);
}

public sealed record LocalizedText(string Key, object[] Arguments)
{
    /// <summary>
    /// An empty key marks plain text wrapped by the string conversion below.
    /// </summary>
    public override string ToString() => Key.Length != 0 ? UiText.Get(Key, Arguments) : (string)Arguments[0];
    public static implicit operator string(LocalizedText value) => value.ToString();
    public static implicit operator LocalizedText(string value) => new("", [value]);
}
