using System.Windows.Media;
using LifeLog.Windows.Core;

namespace LifeLog.Windows.App;

/// <summary>
/// One recent entry as the window shows it, grouped by Day. Rows with the same values compare
/// equal, so MainViewModel leaves them in place.
/// </summary>
public sealed record ActivityRow(string Day, string Time, string Title, string Duration, string Glyph, string Delivery, ImageSource? Icon)
{
    public static ActivityRow From(RecentEntry row, ImageSource? icon)
    {
        var entry = row.Event;
        var start = entry.StartedAt.ToLocalTime();
        return new(start.ToString("D", UiText.Culture), $"{start:HH:mm}–{entry.EndedAt.ToLocalTime():HH:mm}",
            entry.Application ?? UiText.Get(entry.State == ActivityState.Idle ? "IdleCurrent" : "SessionLocked"),
            DurationText(entry.EndedAt - entry.StartedAt),
            entry.State switch { ActivityState.Idle => "Keyboard", ActivityState.Locked => "Lock", _ => "Monitor" },
            UiText.Get(row.Blocked ? "DeliveryBlocked" : "Delivery" + row.Delivery), icon);
    }

    public static string DurationText(TimeSpan length) => length.TotalHours >= 1
        ? UiText.Get("DurationHours", (int)length.TotalHours, length.Minutes)
        : UiText.Get("DurationMinutes", (int)length.TotalMinutes);
}
