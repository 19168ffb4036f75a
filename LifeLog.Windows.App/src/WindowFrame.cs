using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;

namespace LifeLog.Windows.App;

/// <summary>
/// The custom frame of a window without the system's: the top 40 pixels drag it and a double
/// click there maximizes it; the maximize button's Tag names its glyph, Maximize or Restore.
/// </summary>
internal static class WindowFrame
{
    public static void Attach(Window window, Button maximizeButton)
    {
        WindowChrome.SetWindowChrome(window, new WindowChrome { CaptionHeight = 40, ResizeBorderThickness = new Thickness(6), GlassFrameThickness = new Thickness(0) });
        window.StateChanged += (_, _) => maximizeButton.Tag = window.WindowState == WindowState.Maximized ? "Restore" : "Maximize";
    }

    public static void Toggle(Window window) =>
        window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
}
