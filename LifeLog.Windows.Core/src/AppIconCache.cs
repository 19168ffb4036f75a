using System.Security.Cryptography;

namespace LifeLog.Windows.Core;

/// <summary>
/// Icons live in one directory as files named by the lowercase hex SHA-256 of their pixels; a
/// sibling ".uploaded" file marks an icon already sent.
/// </summary>
public sealed class AppIconCache(string directory)
{
    public string Save(byte[] rgba)
    {
        if (rgba.Length != 32 * 32 * 4)
            throw new ArgumentException("Expected 32 x 32 RGBA pixels.");
        Directory.CreateDirectory(directory);
        var hash = Convert.ToHexStringLower(SHA256.HashData(rgba));
        var path = Path.Combine(directory, hash);
        if (!File.Exists(path))
        {
            // Writing to a temporary name and then renaming means a crash leaves at most a ".tmp"
            // file, never a partial file under the hash name.
            var partial = path + ".tmp";
            using (var stream = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(rgba);
                stream.Flush(true);
            }
            File.Move(partial, path, true);
        }
        return hash;
    }

    public async Task Upload(DeliveryClient client, IReadOnlyList<ActivityEvent> events, CancellationToken cancellation)
    {
        foreach (var id in events.Select(e => e.IconId).OfType<string>().Distinct())
        {
            // The ID becomes a file name, so only 64 hex digits are accepted.
            if (id.Length != 64 || id.Any(c => !Uri.IsHexDigit(c)))
                throw new InvalidDataException("Invalid icon ID.");
            var path = Path.Combine(directory, id);
            var marker = path + ".uploaded";
            // Uploads stop at the first failure; icons finished before it keep their markers and
            // are skipped next time.
            if (File.Exists(marker)) continue;
            var data = File.ReadAllBytes(path);
            if (data.Length != 32 * 32 * 4 || Convert.ToHexStringLower(SHA256.HashData(data)) != id)
                throw new InvalidDataException(UiText.Get("IconCorrupt"));
            var response = await client.UploadIcon(new IconUpload(Convert.ToBase64String(data)), cancellation);
            if (response.IconId != id) throw new InvalidDataException(UiText.Get("IconMismatch"));
            // The marker is written only after the server returns the same hash.
            File.WriteAllText(marker, "");
        }
    }
}
