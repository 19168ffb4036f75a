/*
 * Binds a view model to the client's stored settings and sends each user action (collection
 * toggle, language, preferences, startup, pairing, export folder, updates) through the runtime.
 * Most setters catch save failures, restore the checkbox or combo from runtime.Settings, and show
 * an error message. Non-error messages clear themselves after four seconds, while errors stay
 * until replaced or dismissed. Closing or minimizing only hides the window unless AllowClose is
 * set. Update support starts only after AttachUpdates is called, and coordinator events are moved
 * onto the UI thread.
 */
using LifeLog.Windows.Core;
using LifeLog.Windows.Updates;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace LifeLog.Windows.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Holds the stored settings that failure handlers read back to undo a change in the view
    /// model.
    /// </summary>
    private readonly ClientRuntime runtime;
    /// <summary>
    /// While false, the Closing handler cancels the close and hides the window instead.
    /// </summary>
    public bool AllowClose { get; set; }
    /// <summary>
    /// Raised only after a language save succeeds and the view model has been relocalized.
    /// </summary>
    public event Action? LanguageUpdated;
    public MainViewModel ViewModel { get; }
    private readonly DispatcherTimer feedbackTimer = new() { Interval = TimeSpan.FromSeconds(4) };
    /// <summary>
    /// Stays false while the constructor fills in the view model, so selection events raised by
    /// that setup do not reach LanguageChanged.
    /// </summary>
    private bool initialized;
    /// <summary>
    /// Null until AttachUpdates runs; the update handlers do nothing or skip their update calls
    /// while it is null.
    /// </summary>
    private UpdateCoordinator? updates;
    public MainWindow(ClientRuntime runtime)
    {
        this.runtime = runtime;
        var icons = new ActivityIcons(runtime.DirectoryPath);
        ViewModel = new(icons.Read);
        InitializeComponent();
        DataContext = ViewModel;
        // With no stored folder, the localized NoFolder text is shown in its place.
        ViewModel.ExportFolder = runtime.Settings.ExportFolder ?? UiText.Get("NoFolder");
        ViewModel.MinimumActivitySeconds = runtime.Settings.MinimumActivitySeconds.ToString();
        ViewModel.KeepFullScreenVideo = runtime.Settings.KeepFullScreenVideo;
        ViewModel.StrictVideoDetection = runtime.Settings.StrictVideoDetection;
        // Any stored value other than ru or en is shown as the system choice.
        ViewModel.Language = runtime.Settings.Language is "ru" or "en" ? runtime.Settings.Language : "system";
        ViewModel.StartWithWindows = runtime.Settings.StartWithWindows;
        ViewModel.CanPair = runtime.CanPair;
        ViewModel.IsCollecting = runtime.Settings.Collecting;
        ViewModel.PreferencesSaved(runtime.Settings);
        WindowFrame.Attach(this, MaximizeButton);
        SizeChanged += (_, _) => LocalOnlyHint.Visibility = ActualWidth < 900 ? Visibility.Collapsed : Visibility.Visible;
        feedbackTimer.Tick += (_, _) => { feedbackTimer.Stop(); ViewModel.Feedback = ""; };
        // Each change to Feedback stops the timer first, so a new message gets the full four
        // seconds. A message at 0s followed by another at 3s clears at 7s. Empty text and errors
        // do not start the timer.
        ViewModel.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName != nameof(MainViewModel.Feedback))
            {
                return;
            }
            feedbackTimer.Stop();
            if (ViewModel.Feedback.Length > 0 && !ViewModel.FeedbackError)
            {
                feedbackTimer.Start();
            }
        };
        Closing += (_, e) => { if (!AllowClose) { e.Cancel = true; Hide(); } };
        // Minimizing hides the window just as the close button does.
        StateChanged += (_, _) => { if (WindowState == WindowState.Minimized) { Hide(); } };
        Closed += (_, _) => feedbackTimer.Stop();
        initialized = true;
    }
    public void ToggleCollection()
    {
        // Does nothing when CanToggle is false, even if called from outside the window.
        if (ViewModel.CanToggle)
        {
            SetCollection(!ViewModel.IsCollecting);
        }
    }
    private void SetCollection(bool enabled)
    {
        try
        {
            runtime.SetCollecting(enabled);
            // Clears an earlier error after a successful change; on failure the error stays until
            // the next change or dismissal.
            ViewModel.Feedback = "";
        }
        catch (Exception ex) when (ex is IOException or SqliteException or UnauthorizedAccessException)
        {
            Notify("CollectionFailed", true);
        }
    }
    private void ToggleClick(object sender, RoutedEventArgs e) => ToggleCollection();
    private void MinimizeClick(object sender, RoutedEventArgs e) => Hide();
    private void MaximizeClick(object sender, RoutedEventArgs e) => WindowFrame.Toggle(this);
    private void CloseClick(object sender, RoutedEventArgs e) => Close();
    private void ServerDetailsClick(object sender, RoutedEventArgs e) => ShowDetails(ViewModel.ServerTip);
    private void PhoneDetailsClick(object sender, RoutedEventArgs e) => ShowDetails(ViewModel.PhoneTip);
    private void ShowDetails(string text)
    {
        DetailsText.Text = text;
        DetailsPanel.Visibility = Visibility.Visible;
    }
    private void CloseDetailsClick(object sender, RoutedEventArgs e) => DetailsPanel.Visibility = Visibility.Collapsed;
    private void DismissFeedbackClick(object sender, RoutedEventArgs e) => ViewModel.Feedback = "";
    private void Notify(string key, bool error = false)
    {
        ViewModel.FeedbackError = error;
        ViewModel.Feedback = UiText.Get(key);
    }
    private void LanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returning early when the chosen value equals the stored one keeps the revert in the
        // catch block from saving again.
        if (!initialized || sender is not ComboBox combo || combo.SelectedValue is not string language
            || language == runtime.Settings.Language)
        {
            return;
        }
        try
        {
            runtime.SetLanguage(language);
            ViewModel.Relocalize();
            // Re-read because the NoFolder placeholder is localized text.
            ViewModel.ExportFolder = runtime.Settings.ExportFolder ?? UiText.Get("NoFolder");
            LanguageUpdated?.Invoke();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Puts the combo back to the stored language, or the system choice as at start; the
            // equality check above stops a stored one from saving again.
            ViewModel.Language = runtime.Settings.Language is "ru" or "en" ? runtime.Settings.Language : "system";
            Notify("SaveFailed", true);
        }
    }
    private void SavePreferencesClick(object sender, RoutedEventArgs e)
    {
        // The threshold must be a whole number of seconds; anything else is flagged and nothing is
        // saved.
        if (!int.TryParse(ViewModel.MinimumActivitySeconds, System.Globalization.NumberStyles.None, null, out var seconds))
        {
            // NumberStyles.None also rejects signs, spaces, separators and overflow, so "+30", "
            // 30", "1,000" and "3000000000" all fail here.
            ViewModel.InvalidThreshold = true;
            return;
        }
        try
        {
            runtime.SetPreferences(seconds, ViewModel.KeepFullScreenVideo, ViewModel.StrictVideoDetection);
            // Writes back the parsed form, so input such as "007" is shown as "7".
            ViewModel.MinimumActivitySeconds = seconds.ToString();
            ViewModel.PreferencesSaved(runtime.Settings);
            Notify("PreferencesSaved");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Notify("SaveFailed", true);
        }
    }
    private void StartupChanged(object sender, RoutedEventArgs e)
    {
        try
        {
            runtime.SetStartup(ViewModel.StartWithWindows);
            ViewModel.Feedback = "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Security.SecurityException or InvalidOperationException or ArgumentException)
        {
            // The checkbox has already changed the view model, so on failure it is set back from
            // the stored setting.
            ViewModel.StartWithWindows = runtime.Settings.StartWithWindows;
            Notify("SaveFailed", true);
        }
    }
    private void PairClick(object sender, RoutedEventArgs e)
    {
        if (!runtime.CanPair)
        {
            // No dialog is opened when the runtime cannot pair.
            Notify("AlreadyPaired");
            return;
        }
        var window = new PairingWindow(runtime) { Owner = this };
        window.ShowDialog();
        // Read after the modal dialog closes; if it is not connected, no message is shown.
        if (window.Connected)
        {
            Notify("PairComplete");
        }
    }
    private void ChooseFolderClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = UiText.Get("FolderDialog") };
        // Cancelling the dialog leaves the folder and the message unchanged.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        try
        {
            runtime.SetExportFolder(dialog.FolderName);
            // The displayed folder changes only after the runtime has stored it.
            ViewModel.ExportFolder = dialog.FolderName;
            Notify("FolderSaved");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Notify("FolderFailed", true);
        }
    }
    /// <summary>
    /// Awaited when the update button is pressed in the ReadyToRestart phase; with no subscriber,
    /// that press does nothing.
    /// </summary>
    public event Func<Task>? UpdateRestartRequested;
    public void AttachUpdates(UpdateCoordinator coordinator)
    {
        updates = coordinator;
        ViewModel.AutomaticUpdates = runtime.Settings.AutomaticUpdates;
        // Shows the current state right away; later states arrive through Changed.
        ViewModel.ShowUpdate(coordinator.State);
        coordinator.Changed += state =>
        {
            // Changed may be raised off the UI thread, so the update is queued on the dispatcher
            // and skipped once shutdown has begun.
            if (!Dispatcher.HasShutdownStarted)
            {
                _ = Dispatcher.BeginInvoke(() => ViewModel.ShowUpdate(state));
            }
        };
    }
    private async void UpdateActionClick(object sender, RoutedEventArgs e)
    {
        if (updates is null)
        {
            return;
        }
        // One button does different things by phase: restart when ready, cancel while downloading,
        // download when available or after a cancel or failure, and otherwise check.
        switch (updates.State.Phase)
        {
            case UpdatePhase.ReadyToRestart:
                if (UpdateRestartRequested is { } restart)
                {
                    await restart();
                }
                break;
            case UpdatePhase.Downloading:
                updates.CancelDownload();
                break;
            case UpdatePhase.Available or UpdatePhase.Cancelled or UpdatePhase.DownloadFailed:
                await updates.Download();
                break;
            default:
                // Passes the stored automatic-updates flag into the check.
                await updates.Check(runtime.Settings.AutomaticUpdates);
                break;
        }
    }
    private async void AutomaticUpdatesClick(object sender, RoutedEventArgs e)
    {
        try
        {
            runtime.SetAutomaticUpdates(ViewModel.AutomaticUpdates);
            if (!ViewModel.AutomaticUpdates)
            {
                // Turning updates off cancels any download in progress; turning them on starts a
                // check right away with true.
                updates?.CancelDownload();
            }
            else if (updates is not null)
            {
                await updates.Check(true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Restores the checkbox from the stored setting when saving fails.
            ViewModel.AutomaticUpdates = runtime.Settings.AutomaticUpdates;
            Notify("SaveFailed", true);
        }
    }
}
