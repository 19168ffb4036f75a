using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LifeLog.Windows.Core;

public sealed record ClientSettings(bool Collecting, string? ExportFolder, int MinimumActivitySeconds, bool KeepFullScreenVideo,
    bool StrictVideoDetection, string Language, bool StartWithWindows, bool AutomaticUpdates);

/// <summary>
/// Keeps ClientSettings as JSON in settings.json; defaults apply until the first save.
/// </summary>
public sealed class SettingsStore(string directory)
{
    readonly string path = Path.Combine(directory, "settings.json");

    public ClientSettings Load() => File.Exists(path)
        ? JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(path)) ?? throw new InvalidDataException(UiText.Get("SettingsCorrupt"))
        : new(false, null, 180, true, false, "system", true, true);

    /// <summary>
    /// Written to a temporary file and renamed, so a crash leaves the old file or the new one.
    /// </summary>
    public void Save(ClientSettings settings)
    {
        Directory.CreateDirectory(directory);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(settings));
        File.Move(path + ".tmp", path, true);
    }

    [SupportedOSPlatform("windows")]
    public static string Protect(string text) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));

    [SupportedOSPlatform("windows")]
    public static string Unprotect(string text) =>
        Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(text), null, DataProtectionScope.CurrentUser));
}
