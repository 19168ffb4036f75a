/*
 * Stores installation keys, the session and the device link as separate files in one directory.
 * Each value is serialized to JSON and passed through SettingsStore.Protect before it is written.
 * On load, a missing file returns null, and content that deserializes to null throws
 * InvalidDataException. A save writes a temporary file, flushes it to disk and then moves it over
 * the target, so a failed write leaves the previous file in place.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using LifeLog.Windows.Core;

namespace LifeLog.Windows.App;

public sealed class InstallationFileStore : IInstallationStore
{
    private readonly string directory;
    public InstallationFileStore(string directory) => this.directory = directory;
    public InstallationKeys? LoadKeys() => Load<InstallationKeys>("installation.protected");
    public void SaveKeys(InstallationKeys keys) => Save("installation.protected", keys);
    public InstallationSession? LoadSession() => Load<InstallationSession>("session.protected");
    public void SaveSession(InstallationSession session) => Save("session.protected", session);
    public DeviceLink? LoadLink() => Load<DeviceLink>("link.protected");
    public void SaveLink(DeviceLink link) => Save("link.protected", link);
    /// <summary>
    /// Only the link file is removed; keys and session stay saved.
    /// </summary>
    public void ClearLink() => File.Delete(Path.Combine(directory, "link.protected"));

    private T? Load<T>(string name)
    {
        var path = Path.Combine(directory, name);
        // An absent file is treated as "never saved" and returns null, not an error.
        if (!File.Exists(path)) return default;
        return JsonSerializer.Deserialize<T>(SettingsStore.Unprotect(File.ReadAllText(path)))
               ?? throw new InvalidDataException(UiText.Get("SavedConnectionCorrupt"));
    }

    private void Save<T>(string name, T value)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, name);
        var tmp = path + ".tmp";
        var bytes = Encoding.UTF8.GetBytes(SettingsStore.Protect(JsonSerializer.Serialize(value)));
        // FileMode.Create truncates any leftover .tmp file from an earlier interrupted save.
        using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes);
            // Flush(true) pushes the bytes to disk before the move, so after power loss the target
            // is either the old file or the complete new one.
            stream.Flush(true);
        }
        File.Move(tmp, path, true);
    }
}
