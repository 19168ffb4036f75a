/*
 * Maps an icon key string to a vector shape for WPF bindings. Each path-markup string is parsed
 * once, when the type is first used, into a frozen Geometry held in a static dictionary. Convert
 * looks up the bound value in that dictionary. A non-string or unrecognized value yields the
 * Monitor shape, so a binding never gets null. ConvertBack is not supported, so the converter
 * works in one direction only.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace LifeLog.Windows.App;

public sealed class IconGeometryConverter : IValueConverter
{
    /// <summary>
    /// All paths use coordinates between 2 and 22, so icons stretched into equal boxes keep a
    /// common scale. Lookups use the default ordinal comparer, so keys are case-sensitive:
    /// "monitor" gets the fallback.
    /// </summary>
    private static readonly Dictionary<string, Geometry> Icons = new()
    {
        ["Monitor"] = Parse("M3,3 H21 V17 H3 Z M8,21 H16 M12,17 V21"),
        ["Phone"] = Parse("M7,2 H17 Q19,2 19,4 V20 Q19,22 17,22 H7 Q5,22 5,20 V4 Q5,2 7,2 M11,18 H13"),
        ["Cloud"] = Parse("M8,19 A7,7 0 1 1 15,10 H18 A4.5,4.5 0 0 1 18,19 Z"),
        ["Clock"] = Parse("M12,2 A10,10 0 1 1 11.99,2 M12,6 V12 L16,14"),
        ["Warning"] = Parse("M12,3 L22,21 H2 Z M12,8 V13 M12,16 V17"),
        ["Lock"] = Parse("M5,10 H19 V21 H5 Z M8,10 V6 A4,4 0 0 1 16,6 V10"),
        ["Keyboard"] = Parse("M2,5 H22 V19 H2 Z M5,9 H7 M10,9 H12 M15,9 H17 M5,12 H7 M10,12 H12 M15,12 H17 M7,16 H17"),
        ["Play"] = Parse("M7,4 L21,12 L7,20 Z"),
        ["Stop"] = Parse("M5,5 H19 V19 H5 Z"),
        ["Pause"] = Parse("M8,5 V19 M16,5 V19"),
        ["Timeline"] = Parse("M5,3 V21 M9,4 H20 V9 H9 Z M9,13 H17 V20 H9 Z"),
        ["Settings"] = Parse("M4,6 H20 M4,12 H20 M4,18 H20 M8,3 V9 M16,9 V15 M8,15 V21"),
        ["Check"] = Parse("M5,12 L10,17 L19,7"),
        ["Close"] = Parse("M5,5 L19,19 M19,5 L5,19"),
        ["Minimize"] = Parse("M3,12 H21"),
        ["Maximize"] = Parse("M4,4 H20 V20 H4 Z"),
        ["Restore"] = Parse("M8,4 H20 V16 M4,8 H16 V20 H4 Z"),
        ["Folder"] = Parse("M2,5 H9 L12,8 H22 V20 H2 Z"),
        ["Update"] = Parse("M20,10 A8,8 0 1 0 20,16 M20,3 V10 H13"),
        ["Exit"] = Parse("M10,3 H3 V21 H10 M8,12 H22 M17,7 L22,12 L17,17")
    };

    private static Geometry Parse(string data)
    {
        var g = Geometry.Parse(data);
        // Freezing makes each shared static geometry read-only and usable from any thread, because
        // one instance serves every binding.
        g.Freeze();
        return g;
    }

    // An unknown key falls back to Monitor.
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        Icons.GetValueOrDefault(value as string ?? "", Icons["Monitor"]);

    /// <summary>
    /// Throws NotSupportedException, so any binding through this converter must be one-way.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
