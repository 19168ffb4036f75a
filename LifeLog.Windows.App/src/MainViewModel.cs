/*
 * Serves as the main window's view model. Update copies a RuntimeSnapshot into bindable properties
 * (status glyph, colours, tooltips, server and phone indicators) and reconciles the Recent list in
 * place, which RecentGroups shows grouped by Day. ShowUpdate maps an update snapshot to status
 * text, an action label and progress. Relocalize refreshes the string table and then replays the
 * last runtime snapshot and update state, so every localized property is rebuilt in the new
 * language. HasChanges compares three editable preferences against the settings last handed to
 * PreferencesSaved, and the generated change hooks raise the computed properties that depend on
 * them.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using LifeLog.Windows.Core;

namespace LifeLog.Windows.App;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Backing cache for ApplicationIcon, filled on the first read.
    /// </summary>
    private System.Windows.Media.ImageSource? applicationIcon;
    /// <summary>
    /// Kept so Relocalize can rerun Update without waiting for a new snapshot; it stays null until
    /// the first Update.
    /// </summary>
    private RuntimeSnapshot? lastSnapshot;
    /// <summary>
    /// Resolves an icon id to an image; when null, no activity icons are shown.
    /// </summary>
    private readonly Func<string, System.Windows.Media.ImageSource?>? icons;

    public System.Windows.Media.ImageSource? ApplicationIcon => applicationIcon ??= LoadApplicationIcon();

    /// <summary>
    /// Decodes the embedded .ico and returns its widest frame. For example, an icon holding 16, 32
    /// and 256 pixel frames yields the 256 one.
    /// </summary>
    private static System.Windows.Media.ImageSource? LoadApplicationIcon()
    {
        var uri = new Uri("pack://application:,,,/LifeLog.Windows;component/Assets/lifelog.ico");
        using var stream = System.Windows.Application.GetResourceStream(uri)!.Stream;
        // OnLoad decodes the pixels right away, so the frame remains usable after the using
        // statement disposes the stream.
        var frame = System.Windows.Media.Imaging.BitmapDecoder.Create(
            stream,
            System.Windows.Media.Imaging.BitmapCreateOptions.None,
            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames
            .OrderByDescending(frame => frame.PixelWidth)
            .First();
        // Freezing makes the frame immutable, so it can be shared across threads.
        frame.Freeze();
        return frame;
    }

    public ICollectionView RecentGroups { get; }
    public ObservableCollection<ActivityRow> Recent { get; } = new();
    /// <summary>
    /// ToString(3) keeps major.minor.build, for example "1.4.2". It gives an empty label when the
    /// assembly has no version.
    /// </summary>
    public string VersionLabel => typeof(MainViewModel).Assembly.GetName().Version?.ToString(3) ?? "";
    public bool CanStart => !IsCollecting && !StorageFailed;
    public bool CanToggle => !StorageFailed;
    public string ToggleLabel => UiText.Get(IsCollecting ? "Stop" : "Start");
    /// <summary>
    /// The threshold is held as text and compared with the saved number's string form. So "0180"
    /// against a saved 180 counts as a change.
    /// </summary>
    public bool HasChanges => MinimumActivitySeconds != saved.MinimumActivitySeconds.ToString()
        || KeepFullScreenVideo != saved.KeepFullScreenVideo
        || StrictVideoDetection != saved.StrictVideoDetection;
    /// <summary>
    /// Baseline for HasChanges until PreferencesSaved supplies the stored settings.
    /// </summary>
    private ClientSettings saved = new(false, null, 180, true, false, "system", true, true);

    [ObservableProperty] private string minimumActivitySeconds = "180";
    /// <summary>
    /// Any edit clears the invalid-threshold flag and rechecks whether preferences differ from the
    /// saved ones.
    /// </summary>
    partial void OnMinimumActivitySecondsChanged(string value) { InvalidThreshold = false; OnPropertyChanged(nameof(HasChanges)); }
    [ObservableProperty] private bool keepFullScreenVideo = true;
    partial void OnKeepFullScreenVideoChanged(bool value) => OnPropertyChanged(nameof(HasChanges));
    [ObservableProperty] private bool strictVideoDetection;
    partial void OnStrictVideoDetectionChanged(bool value) => OnPropertyChanged(nameof(HasChanges));
    [ObservableProperty] private bool feedbackError;
    [ObservableProperty] private string language = "system";
    [ObservableProperty] private bool startWithWindows = true;
    [ObservableProperty] private bool isCollecting;
    /// <summary>
    /// CanStart and ToggleLabel are computed, so they must be raised by hand whenever IsCollecting
    /// changes.
    /// </summary>
    partial void OnIsCollectingChanged(bool value) { OnPropertyChanged(nameof(CanStart)); OnPropertyChanged(nameof(ToggleLabel)); }
    [ObservableProperty] private string currentApplication = UiText.Get("Paused");
    [ObservableProperty] private bool storageFailed;
    /// <summary>
    /// A storage failure disables both starting and toggling.
    /// </summary>
    partial void OnStorageFailedChanged(bool value) { OnPropertyChanged(nameof(CanStart)); OnPropertyChanged(nameof(CanToggle)); }
    [ObservableProperty] private string currentDetail = UiText.Get("PausedDetail");
    [ObservableProperty] private System.Windows.Media.ImageSource? currentIcon;
    [ObservableProperty] private string collectionGlyph = "Pause";
    [ObservableProperty] private string collectionColor = "#55635B";
    [ObservableProperty] private string collectionTip = UiText.Get("PausedLabel");
    [ObservableProperty] private string connectionStatus = "";
    [ObservableProperty] private string serverColor = "#55635B";
    [ObservableProperty] private string serverTip = UiText.Get("ServerChecking");
    [ObservableProperty] private string serverLabel = UiText.Get("ServerCheckingShort");
    [ObservableProperty] private string serverMark = "–";
    [ObservableProperty] private string phoneColor = "#55635B";
    [ObservableProperty] private string phoneTip = UiText.Get("PhoneUnpaired");
    [ObservableProperty] private string phoneLabel = UiText.Get("PhoneUnpaired");
    [ObservableProperty] private string phoneMark = "–";
    [ObservableProperty] private bool invalidThreshold;
    [ObservableProperty] private string exportFolder = "";
    [ObservableProperty] private string markdownStatus = "";
    [ObservableProperty] private bool canPair = true;
    [ObservableProperty] private string feedback = "";
    [ObservableProperty] private string blockedHint = "";

    public MainViewModel(Func<string, System.Windows.Media.ImageSource?>? icons = null)
    {
        this.icons = icons;
        // Uses the default view shared by every binding to Recent. Grouping is added here once, so
        // rows placed later are grouped by Day automatically.
        RecentGroups = CollectionViewSource.GetDefaultView(Recent);
        RecentGroups.GroupDescriptions.Add(new PropertyGroupDescription(nameof(ActivityRow.Day)));
    }

    public void PreferencesSaved(ClientSettings settings)
    {
        // Replacing the baseline and raising HasChanges lets a just-saved form report no changes.
        saved = settings;
        OnPropertyChanged(nameof(HasChanges));
    }

    public void Relocalize()
    {
        // Strings are refreshed before the replay, so Update and ShowUpdate read the new language.
        UiStrings.Current.Refresh();
        if (lastSnapshot is not null) Update(lastSnapshot);
        OnPropertyChanged(nameof(ToggleLabel));
        Feedback = "";
        RelocalizeUpdate();
    }

    public void Update(RuntimeSnapshot snapshot)
    {
        lastSnapshot = snapshot;
        IsCollecting = snapshot.Collecting;
        StorageFailed = snapshot.StorageFailed;
        // The glyph is chosen by the current key first. For example, "IdleCurrent" gives
        // "Keyboard" even while collecting, and only unmatched keys fall back to Monitor or Pause.
        CollectionGlyph = snapshot.Current.Key switch { "SessionLocked" => "Lock", "IdleCurrent" => "Keyboard", "StorageFailed" => "Warning", _ => snapshot.Collecting ? "Monitor" : "Pause" };
        // A storage failure takes priority and turns the status red, whatever the collecting flag
        // says.
        CollectionColor = StorageFailed ? "#BA1A1A" : snapshot.Collecting ? "#2F6A4F" : "#55635B";
        CollectionTip = UiText.Get(StorageFailed ? "Stopped" : snapshot.Collecting ? "CollectingLabel" : "PausedLabel");
        CurrentApplication = snapshot.Current;
        // The first row whose event is not final is taken as the ongoing interval. If every row is
        // final, latest is null.
        var latest = snapshot.Recent.FirstOrDefault(row => !row.Event.IsFinal);
        // An icon is shown only for an ongoing event in the Normal state; every other case clears
        // it.
        CurrentIcon = latest?.Event?.State == ActivityState.Normal ? icons?.Invoke(latest.Event.IconId) : null;
        // While collecting, the detail shows the start time and elapsed length of the ongoing
        // interval. With no open interval it shows the generic observation text.
        CurrentDetail = StorageFailed
            ? UiText.Get("StorageFailedDetail")
            : IsCollecting
                ? latest is null ? UiText.Get("ObservationDetail") : UiText.Get("CurrentInterval", latest.Event.StartedAt.ToString("HH:mm"), ActivityRow.DurationText(latest.Event.EndedAt - latest.Event.StartedAt))
                : UiText.Get("PausedDetail");
        ConnectionStatus = snapshot.Connection;
        MarkdownStatus = snapshot.Markdown ?? UiText.Message("AwaitConnection");
        CanPair = snapshot.CanPair;
        // ServerAvailable is three-valued: true is online (green), false is offline, and null
        // means still checking (neutral).
        ServerColor = snapshot.ServerAvailable == true ? "#2F6A4F" : snapshot.ServerAvailable == false ? "#8A4A12" : "#55635B";
        ServerMark = snapshot.ServerAvailable == true ? "✓" : snapshot.ServerAvailable == false ? "!" : "–";
        ServerLabel = UiText.Get(snapshot.ServerAvailable == true ? "ServerOnlineShort" : snapshot.ServerAvailable == false ? "ServerOfflineShort" : "ServerCheckingShort");
        ServerTip = snapshot.ServerStatus ?? UiText.Message("ServerChecking");
        PhoneColor = snapshot.Phone == PhoneState.Active ? "#2F6A4F" : snapshot.Phone == PhoneState.Revoked ? "#BA1A1A" : "#55635B";
        PhoneMark = snapshot.Phone == PhoneState.Active ? "✓" : snapshot.Phone == PhoneState.Revoked ? "×" : "–";
        // An Inactive phone without a PhoneLastSeen time matches no case and falls through to the
        // unknown text.
        PhoneTip = snapshot.Phone switch { PhoneState.Unpaired => UiText.Get("PhoneUnpaired"), PhoneState.Active => UiText.Get("PhoneOnline"), PhoneState.Inactive when snapshot.PhoneLastSeen is { } seen => UiText.Get("PhoneOffline", seen.ToLocalTime()), PhoneState.Unavailable => UiText.Get("PhoneUnavailable"), PhoneState.Revoked => UiText.Get("PhoneRevoked"), _ => UiText.Get("PhoneUnknown") };
        // The short label has no Unavailable case, so that state falls through to the generic
        // unknown label.
        PhoneLabel = snapshot.Phone switch { PhoneState.Active => UiText.Get("PhoneOnlineShort"), PhoneState.Unpaired => UiText.Get("PhoneUnpaired"), PhoneState.Revoked => UiText.Get("PhoneRevoked"), PhoneState.Inactive when snapshot.PhoneLastSeen is { } seen => UiText.Get("PhoneInactiveShort", seen.ToLocalTime().ToString("HH:mm")), _ => UiText.Get("PhoneUnknownShort") };
        // The hint stays empty when nothing is blocked, so bindings can hide it.
        BlockedHint = snapshot.Counts.Blocked == 0 ? "" : UiText.Get("BlockedCount", snapshot.Counts.Blocked);
        // Icons are resolved for every row on each update, before any comparison.
        var rows = snapshot.Recent
            .Select(row => ActivityRow.From(row, icons?.Invoke(row.Event.IconId)))
            .ToList();
        // Reconciles in place rather than clearing, so only changed positions raise collection
        // events. For example, 5 old rows and 3 new ones means up to 3 replacements and then 2
        // removals from the end.
        for (var index = 0; index < rows.Count; index++)
        {
            if (index >= Recent.Count)
                Recent.Add(rows[index]);
            else if (Recent[index] != rows[index])
                Recent[index] = rows[index];
        }
        while (Recent.Count > rows.Count)
            Recent.RemoveAt(Recent.Count - 1);
    }

    [ObservableProperty] private bool automaticUpdates = true;
    [ObservableProperty] private string updateStatus = UiText.Get("UpdateIdle");
    [ObservableProperty] private string updateActionLabel = UiText.Get("CheckUpdate");
    [ObservableProperty] private bool updateActionVisible = true;
    [ObservableProperty] private bool updateDownloading;
    [ObservableProperty] private int updateProgress;
    /// <summary>
    /// Holds the last update state for RelocalizeUpdate; it starts Idle with no check time.
    /// </summary>
    private Updates.UpdateSnapshot updateState = new(Updates.UpdatePhase.Idle, null, 0, null);

    public void ShowUpdate(Updates.UpdateSnapshot state)
    {
        updateState = state;
        UpdateProgress = state.Progress;
        UpdateDownloading = state.Phase == Updates.UpdatePhase.Downloading;
        // The action button is hidden while a check runs and when updating is not available for
        // this install.
        UpdateActionVisible = state.Phase is not (Updates.UpdatePhase.Checking or Updates.UpdatePhase.NoInstall);
        // After a failed or cancelled download the button offers the download again. After a
        // failed check or install it offers a retry.
        UpdateActionLabel = UiText.Get(state.Phase switch { Updates.UpdatePhase.Available or Updates.UpdatePhase.DownloadFailed or Updates.UpdatePhase.Cancelled => "UpdateDownload", Updates.UpdatePhase.Downloading => "UpdateCancel", Updates.UpdatePhase.ReadyToRestart => "UpdateRestart", Updates.UpdatePhase.CheckFailed or Updates.UpdatePhase.InstallFailed => "UpdateRetry", _ => "CheckUpdate" });
        UpdateStatus = state.Phase switch
        {
            Updates.UpdatePhase.Checking => UiText.Get("UpdateChecking"),
            Updates.UpdatePhase.Available => UiText.Get("UpdateAvailable", state.Version),
            Updates.UpdatePhase.Downloading => UiText.Get("UpdateDownloading", state.Version, state.Progress),
            Updates.UpdatePhase.ReadyToRestart => UiText.Get("UpdateReady", state.Version),
            Updates.UpdatePhase.CheckFailed => UiText.Get("UpdateCheckFailed"),
            Updates.UpdatePhase.DownloadFailed => UiText.Get("UpdateDownloadFailed"),
            Updates.UpdatePhase.InstallFailed => UiText.Get("UpdateInstallFailed"),
            Updates.UpdatePhase.NoInstall => UiText.Get("UpdateNotInstalled"),
            Updates.UpdatePhase.Cancelled => UiText.Get("UpdateCancelled"),
            _ => state.CheckedAt is { } checkedAt ? UiText.Get("UpdateLatest", checkedAt.ToString("g", UiText.Culture)) : UiText.Get("UpdateIdle")
        };
    }

    /// <summary>
    /// Rebuilds the update texts from the stored state after a language change.
    /// </summary>
    public void RelocalizeUpdate() => ShowUpdate(updateState);
}
