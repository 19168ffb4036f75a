using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LifeLog.Windows.Core;
using Microsoft.Win32;

namespace LifeLog.Windows.App;

/// <summary>
/// Reads Windows for the runtime: the foreground application and its icon, the time since the last
/// input, the session lock and the full-screen state.
/// </summary>
internal sealed partial class WindowsReadings : IDisposable
{
    private readonly Dictionary<string, byte[]?> icons = new();
    private bool locked;

    public WindowsReadings() => SystemEvents.SessionSwitch += SessionSwitched;

    private void SessionSwitched(object sender, SessionSwitchEventArgs e)
    {
        if (e.Reason is SessionSwitchReason.SessionLock or SessionSwitchReason.SessionUnlock)
            locked = e.Reason == SessionSwitchReason.SessionLock;
    }

    public Observation Read()
    {
        var input = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        var idle = GetLastInputInfo(ref input) ? TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - input.Time)) : TimeSpan.Zero;
        // 2 busy, 3 Direct3D full screen, 4 presentation mode.
        var state = SHQueryUserNotificationState(out var notification) == 0 ? notification : 0;
        var (name, icon) = Foreground();
        return new(name, icon, idle, locked, state is 2 or 3 or 4, state == 3);
    }

    private (string Name, byte[]? Icon) Foreground()
    {
        try
        {
            GetWindowThreadProcessId(GetForegroundWindow(), out var id);
            using var process = Process.GetProcessById((int)id);
            var path = process.MainModule?.FileName;
            if (path is null) return (process.ProcessName, null);
            var description = FileVersionInfo.GetVersionInfo(path).FileDescription;
            if (!icons.TryGetValue(path, out var icon)) icons[path] = icon = IconPixels(path);
            return (string.IsNullOrWhiteSpace(description) ? process.ProcessName : description, icon);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            return (UiText.Get("UnknownApplication"), null);
        }
    }

    /// <summary>
    /// The program's first large icon as 32 x 32 RGBA pixels, or null when it has none.
    /// </summary>
    private static byte[]? IconPixels(string path)
    {
        if (ExtractIconEx(path, 0, out var handle, IntPtr.Zero, 1) == 0 || handle == IntPtr.Zero) return null;
        try
        {
            var source = Imaging.CreateBitmapSourceFromHIcon(handle, Int32Rect.Empty, BitmapSizeOptions.FromWidthAndHeight(32, 32));
            var pixels = new byte[32 * 32 * 4];
            new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0).CopyPixels(pixels, 32 * 4, 0);
            for (var i = 0; i < pixels.Length; i += 4) (pixels[i], pixels[i + 2]) = (pixels[i + 2], pixels[i]);
            return pixels;
        }
        finally { DestroyIcon(handle); }
    }

    public void Dispose() => SystemEvents.SessionSwitch -= SessionSwitched;

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo { public uint Size; public uint Time; }

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetLastInputInfo(ref LastInputInfo info);
    [LibraryImport("user32.dll")]
    private static partial IntPtr GetForegroundWindow();
    [LibraryImport("user32.dll")]
    private static partial uint GetWindowThreadProcessId(IntPtr window, out uint processId);
    [LibraryImport("shell32.dll")]
    private static partial int SHQueryUserNotificationState(out int state);
    [LibraryImport("shell32.dll", StringMarshalling = StringMarshalling.Utf16, EntryPoint = "ExtractIconExW")]
    private static partial uint ExtractIconEx(string file, int index, out IntPtr large, IntPtr small, uint count);
    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool DestroyIcon(IntPtr icon);
}
