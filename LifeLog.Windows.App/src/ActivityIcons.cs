using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LifeLog.Windows.App;

internal sealed class ActivityIcons
{
    private readonly Dictionary<string, ImageSource> cache;
    private string root;

    public ActivityIcons(string directory)
    {
        root = directory;
        cache = new Dictionary<string, ImageSource>();
    }

    public ImageSource? Read(string? id)
    {
        if (id == null || id.Length != 64 || id.Any(c => !char.IsAsciiHexDigit(c)))
        {
            return null;
        }

        if (cache.TryGetValue(id, out var cached))
        {
            return cached;
        }

        try
        {
            var bytes = File.ReadAllBytes(Path.Combine(root, "icons", id));
            if (bytes.Length != 32 * 32 * 4
                || Convert.ToHexStringLower(SHA256.HashData(bytes)) != id)
            {
                return null;
            }
            var swapped = new byte[bytes.Length];
            for (var i = 0; i < bytes.Length; i += 4)
            {
                swapped[i] = bytes[i + 2];
                swapped[i + 1] = bytes[i + 1];
                swapped[i + 2] = bytes[i];
                swapped[i + 3] = bytes[i + 3];
            }
            var image = BitmapSource.Create(32, 32, 96, 96, PixelFormats.Bgra32, null, swapped, 32 * 4);
            image.Freeze();
            cache[id] = image;
            return image;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
