using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using H.NotifyIcon;
using LifeLog.Windows.Core;
using LifeLog.Windows.Updates;

namespace LifeLog.Windows.App;

/// <summary>
/// The start: the runtime in %LocalAppData%\LifeLog, the main window, the updater, the tray icon,
/// and the one-second timer that hands the runtime its reading of Windows.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var folder = Path.Combine(local, "LifeLog");
        var server = Environment.GetEnvironmentVariable("LIFELOG_SERVER") ?? ConnectionDefaults.ProductionServer;
        var runtime = new ClientRuntime(folder, server, new InstallationFileStore(folder));
        UiText.SetLanguage(runtime.Settings.Language);
        var window = new MainWindow(runtime);
        runtime.Changed += snapshot => window.Dispatcher.BeginInvoke(() => window.ViewModel.Update(snapshot));
        window.ViewModel.Update(runtime.Snapshot());

        // A copy outside the per-user programs folder is not an installed one and is not updated.
        var installed = AppContext.BaseDirectory.StartsWith(Path.Combine(local, "Programs"), StringComparison.OrdinalIgnoreCase);
        var updates = new UpdateCoordinator(server, folder, typeof(App).Assembly.GetName().Version!, installed);
        window.AttachUpdates(updates);

        var readings = new WindowsReadings();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => runtime.Record(readings.Read(), DateTimeOffset.Now);

        var open = new MenuItem();
        var toggle = new MenuItem();
        var exit = new MenuItem();
        toggle.SetBinding(HeaderedItemsControl.HeaderProperty, new Binding(nameof(MainViewModel.ToggleLabel)) { Source = window.ViewModel });
        var tray = new TaskbarIcon { IconSource = window.ViewModel.ApplicationIcon, ToolTipText = "LifeLog", ContextMenu = new ContextMenu { Items = { open, toggle, exit } } };
        void Label() { open.Header = UiText.Get("TrayOpen"); exit.Header = UiText.Get("TrayExit"); }
        void Open() { window.Show(); window.WindowState = WindowState.Normal; window.Activate(); }
        void Exit()
        {
            window.AllowClose = true;
            timer.Stop();
            readings.Dispose();
            runtime.Dispose();
            tray.Dispose();
            Shutdown();
        }
        open.Click += (_, _) => Open();
        toggle.Click += (_, _) => window.ToggleCollection();
        exit.Click += (_, _) => Exit();
        tray.TrayMouseDoubleClick += (_, _) => Open();
        window.LanguageUpdated += Label;
        window.UpdateRestartRequested += () =>
        {
            if (updates.StartInstaller()) Exit();
            return Task.CompletedTask;
        };
        Label();
        tray.ForceCreate();
        window.Show();
        timer.Start();
        // The Run key follows the stored setting, also after the program has moved.
        try { runtime.SetStartup(runtime.Settings.StartWithWindows); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        if (runtime.Settings.AutomaticUpdates) _ = updates.Check(true);
    }
}
