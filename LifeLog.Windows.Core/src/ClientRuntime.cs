using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace LifeLog.Windows.Core;

/// <summary>
/// One reading of Windows, taken by the App once a second; Icon is 32 x 32 RGBA pixels.
/// </summary>
public sealed record Observation(string Application, byte[]? Icon, TimeSpan IdleTime, bool Locked, bool FullScreen, bool VideoFullScreen);
public sealed record RecentEntry(ActivityEvent Event, DeliveryState Delivery, bool Blocked);
public sealed record DeliveryCounts(int Blocked);
public sealed record RuntimeSnapshot(bool Collecting, bool StorageFailed, LocalizedText Current, IReadOnlyList<RecentEntry> Recent,
    DeliveryCounts Counts, LocalizedText? Markdown, LocalizedText Connection, bool CanPair, bool? ServerAvailable,
    LocalizedText? ServerStatus, PhoneState Phone, DateTimeOffset? PhoneLastSeen);

/// <summary>
/// Owns the settings, the entries in SQLite, the Markdown export and the delivery to the server.
/// Record runs on the App's timer, Sync on a thread-pool timer; the lock guards the database and
/// the recording state.
/// </summary>
public sealed class ClientRuntime : IDisposable
{
    static readonly TimeSpan IdleAfter = TimeSpan.FromMinutes(5);
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    readonly object gate = new();
    readonly SettingsStore settingsStore;
    readonly SqliteConnection database;
    readonly AppIconCache icons;
    readonly IInstallationStore store;
    readonly InstallationClient installation;
    readonly DeliveryClient delivery;
    readonly DeviceLinkClient links;
    readonly SemaphoreSlim cycle = new(1);
    readonly Timer timer;
    ActivityEvent? running;
    (ActivityState State, string? Application, string? IconId, DateTimeOffset Since)? change;
    LocalizedText? observed, markdown, serverStatus;
    LocalizedText connection = UiText.Message("ConnectionNone");
    bool storageFailed, disposed, cancelStale, canPair = true;
    bool? serverAvailable;
    PhoneState phone = PhoneState.Unknown;
    DateTimeOffset? phoneLastSeen;
    DateTimeOffset retryAt;

    public string DirectoryPath { get; }
    public ClientSettings Settings { get; private set; }
    public bool CanPair => canPair;
    public event Action<RuntimeSnapshot>? Changed;

    public ClientRuntime(string directory, string server, IInstallationStore store)
    {
        DirectoryPath = directory;
        Directory.CreateDirectory(directory);
        settingsStore = new SettingsStore(directory);
        Settings = settingsStore.Load();
        icons = new AppIconCache(Path.Combine(directory, "icons"));
        database = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(directory, "activity.db") }.ToString());
        database.Open();
        // An entry still running when the program ended is finished at the next start.
        Execute("""
            CREATE TABLE IF NOT EXISTS entries (id TEXT PRIMARY KEY, revision INTEGER NOT NULL, state INTEGER NOT NULL,
                application TEXT, icon TEXT, started INTEGER NOT NULL, ended INTEGER NOT NULL, final INTEGER NOT NULL,
                acked INTEGER NOT NULL DEFAULT 0, delivery INTEGER NOT NULL DEFAULT 2, blocked INTEGER NOT NULL DEFAULT 0);
            UPDATE entries SET final = 1, revision = revision + 1 WHERE final = 0;
            """);
        this.store = store;
        cancelStale = store.LoadLink() is not null;
        installation = new InstallationClient(server, Environment.MachineName, store);
        delivery = new DeliveryClient(installation);
        links = new DeviceLinkClient(installation);
        timer = new Timer(_ => _ = Sync(), null, TimeSpan.Zero, TimeSpan.FromSeconds(30));
    }

    public void SetCollecting(bool collecting)
    {
        lock (gate)
        {
            Save(Settings with { Collecting = collecting });
            if (!collecting && running is not null) Finish(running);
            running = null; change = null; observed = null;
        }
        Publish();
    }

    public void SetLanguage(string language)
    {
        lock (gate) Save(Settings with { Language = language });
        UiText.SetLanguage(language);
        Publish();
    }

    /// <summary>
    /// Adds or removes the program's value in the current user's Run key, then stores the setting.
    /// </summary>
    public void SetStartup(bool enabled)
    {
        if (OperatingSystem.IsWindows())
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (enabled) key.SetValue("LifeLog", $"\"{Environment.ProcessPath}\"");
            else key.DeleteValue("LifeLog", false);
        }
        lock (gate) Save(Settings with { StartWithWindows = enabled });
        Publish();
    }

    public void SetExportFolder(string folder) { lock (gate) Save(Settings with { ExportFolder = folder }); Publish(); }
    public void SetAutomaticUpdates(bool enabled) { lock (gate) Save(Settings with { AutomaticUpdates = enabled }); Publish(); }
    public void SetPreferences(int minimumActivitySeconds, bool keepFullScreenVideo, bool strictVideoDetection)
    {
        lock (gate) Save(Settings with { MinimumActivitySeconds = minimumActivitySeconds, KeepFullScreenVideo = keepFullScreenVideo, StrictVideoDetection = strictVideoDetection });
        Publish();
    }

    // The file is stored first; Settings changes only after that succeeded.
    void Save(ClientSettings next) { settingsStore.Save(next); Settings = next; }

    public void Record(Observation observation, DateTimeOffset now)
    {
        lock (gate)
        {
            if (!Settings.Collecting || storageFailed) return;
            try
            {
                var video = Settings.StrictVideoDetection ? observation.VideoFullScreen : observation.FullScreen;
                var state = observation.Locked ? ActivityState.Locked
                    : observation.IdleTime >= IdleAfter && !(Settings.KeepFullScreenVideo && video) ? ActivityState.Idle
                    : ActivityState.Normal;
                var application = state == ActivityState.Normal ? observation.Application : null;
                observed = state switch { ActivityState.Locked => UiText.Message("SessionLocked"), ActivityState.Idle => UiText.Message("IdleCurrent"), _ => application! };
                var iconId = application is not null && observation.Icon is { } pixels ? icons.Save(pixels) : null;
                if (running is not null && running.State == state && running.Application == application) change = null;
                else if (change is not { } pending || pending.State != state || pending.Application != application) change = (state, application, iconId, now);
                // A change becomes an entry of its own only once it has lasted the minimum; until
                // then the running entry goes on.
                if (running is null)
                    running = new ActivityEvent(Guid.NewGuid(), 0, state, application, iconId, now, now, false);
                else if (change is { } next && now - next.Since >= TimeSpan.FromSeconds(Settings.MinimumActivitySeconds))
                {
                    Finish(running with { EndedAt = next.Since });
                    running = new ActivityEvent(Guid.NewGuid(), 0, next.State, next.Application, next.IconId, next.Since, now, false);
                    change = null;
                }
                running = Store(running with { EndedAt = now });
            }
            catch (Exception exception) when (exception is SqliteException or IOException or UnauthorizedAccessException)
            {
                storageFailed = true; running = null; change = null;
            }
        }
        Publish();
    }

    ActivityEvent Store(ActivityEvent entry)
    {
        entry = entry with { Revision = entry.Revision + 1 };
        Execute("""
            INSERT INTO entries (id, revision, state, application, icon, started, ended, final)
            VALUES ($id, $revision, $state, $application, $icon, $started, $ended, $final)
            ON CONFLICT (id) DO UPDATE SET revision = $revision, ended = $ended, final = $final
            """, ("$id", entry.EventId.ToString()), ("$revision", entry.Revision), ("$state", (int)entry.State),
            ("$application", entry.Application), ("$icon", entry.IconId), ("$started", entry.StartedAt.UtcTicks),
            ("$ended", entry.EndedAt.UtcTicks), ("$final", entry.IsFinal));
        return entry;
    }

    void Finish(ActivityEvent entry)
    {
        Store(entry with { IsFinal = true });
        Export(entry.StartedAt.ToLocalTime().Date);
    }

    /// <summary>
    /// Writes the day's finished entries into ExportFolder/yyyy-MM-dd.md, one line an entry.
    /// </summary>
    void Export(DateTime day)
    {
        if (Settings.ExportFolder is not { } folder) return;
        var from = new DateTimeOffset(day);
        var lines = Query("WHERE final = 1 AND started >= $from AND started < $to ORDER BY started",
            ("$from", from.UtcTicks), ("$to", from.AddDays(1).UtcTicks)).Select(row =>
            {
                var entry = row.Event;
                var length = entry.EndedAt - entry.StartedAt;
                var name = entry.Application ?? UiText.Get(entry.State == ActivityState.Idle ? "IdleCurrent" : "SessionLocked");
                return $"- {entry.StartedAt.ToLocalTime():HH:mm:ss}–{entry.EndedAt.ToLocalTime():HH:mm:ss} {name} ({(int)length.TotalHours}:{length:mm\\:ss})";
            });
        try
        {
            Directory.CreateDirectory(folder);
            File.WriteAllLines(Path.Combine(folder, $"{day:yyyy-MM-dd}.md"), [$"# {day:yyyy-MM-dd}", "", .. lines]);
            markdown = UiText.Message("MarkdownWritten", DateTimeOffset.Now);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            markdown = UiText.Message("MarkdownFailed", folder);
        }
    }

    /// <summary>
    /// One delivery cycle: sign in, upload icons and unacknowledged revisions, follow pending
    /// deliveries, read the phone's state. The timer runs it every 30 seconds.
    /// </summary>
    public async Task Sync()
    {
        await cycle.WaitAsync();
        try
        {
            if (DateTimeOffset.UtcNow < retryAt) return;
            if (cancelStale) { cancelStale = false; await CancelPairing(); }
            canPair = (await installation.Identity()).PhoneDeviceId is null;
            List<ActivityEvent> waiting;
            lock (gate) waiting = Query("WHERE blocked = 0 AND acked < revision").Select(row => row.Event).ToList();
            await icons.Upload(delivery, waiting, CancellationToken.None);
            foreach (var batch in waiting.Chunk(100))
            {
                try { Receive(await delivery.Upload(batch)); }
                catch (DeliveryException exception) when (!exception.IsTransient)
                {
                    lock (gate) foreach (var entry in batch) Execute("UPDATE entries SET blocked = 1 WHERE id = $id", ("$id", entry.EventId.ToString()));
                }
            }
            List<ActivityEvent> pending;
            lock (gate) pending = Query("WHERE blocked = 0 AND acked = revision AND delivery = 0").Select(row => row.Event).ToList();
            foreach (var batch in pending.Chunk(100)) Receive(await delivery.Status(batch));
            var device = await delivery.Identity();
            (serverAvailable, phone, phoneLastSeen) = (true, device.Phone, device.PhoneLastSeen);
            serverStatus = UiText.Message("ServerOnline", installation.Endpoint.Authority);
            connection = UiText.Message("ConnectionReached", installation.Endpoint.Authority, DateTimeOffset.Now);
        }
        catch (Exception exception)
        {
            // A transient refusal waits for its Retry-After before the next cycle.
            if (exception is DeliveryException { IsTransient: true, RetryAfter: { } delay }) retryAt = DateTimeOffset.UtcNow + delay;
            var reason = exception is DeliveryException delivered ? delivered.Code : exception.Message;
            (serverAvailable, phone) = (false, PhoneState.Unavailable);
            serverStatus = UiText.Message("ServerFailed", installation.Endpoint.Authority, reason);
            connection = UiText.Message("ConnectionFailed", installation.Endpoint.Authority, DateTimeOffset.Now, reason);
        }
        finally { cycle.Release(); }
        Publish();
    }

    /// <summary>
    /// Keeps the server's receipts; an Unknown status sends the entry again.
    /// </summary>
    void Receive(List<ActivityStatus> statuses)
    {
        lock (gate)
            foreach (var status in statuses)
                Execute("UPDATE entries SET acked = CASE WHEN $state = 2 THEN 0 ELSE $revision END, delivery = $state WHERE id = $id",
                    ("$id", status.EventId.ToString()), ("$revision", status.Revision), ("$state", (int)status.State));
    }

    public async Task<DeviceLink> StartPairing()
    {
        var link = await links.Start(CancellationToken.None);
        store.SaveLink(link);
        return link;
    }

    /// <summary>
    /// The state of the saved pairing; once linked, the link is cleared and the identity read again.
    /// </summary>
    public async Task<string> PairingStatus()
    {
        var link = store.LoadLink() ?? throw new InvalidOperationException(UiText.Get("NoPairing"));
        var status = await links.Status(link.RequestId, CancellationToken.None);
        if (status.State != "pending") store.ClearLink();
        if (status.State == "linked") await Sync();
        return status.State;
    }

    public async Task<string?> CancelPairing()
    {
        if (store.LoadLink() is not { } link) return null;
        var status = await links.Cancel(link.RequestId, CancellationToken.None);
        store.ClearLink();
        return status.State;
    }

    public RuntimeSnapshot Snapshot()
    {
        lock (gate)
        {
            List<RecentEntry> recent = [];
            var blocked = 0;
            try
            {
                recent = Query("ORDER BY started DESC LIMIT 50");
                using var count = Command("SELECT count(*) FROM entries WHERE blocked = 1");
                blocked = Convert.ToInt32(count.ExecuteScalar());
            }
            catch (SqliteException) { storageFailed = true; }
            var collecting = Settings.Collecting && !storageFailed;
            var current = storageFailed ? UiText.Message("StorageFailed") : !collecting ? UiText.Message("Paused") : observed ?? UiText.Message("ObservationDetail");
            return new(collecting, storageFailed, current, recent, new(blocked), markdown, connection, canPair, serverAvailable, serverStatus, phone, phoneLastSeen);
        }
    }

    void Publish()
    {
        if (!disposed) Changed?.Invoke(Snapshot());
    }

    List<RecentEntry> Query(string clause, params (string Name, object? Value)[] values)
    {
        using var command = Command("SELECT id, revision, state, application, icon, started, ended, final, delivery, blocked FROM entries " + clause, values);
        using var reader = command.ExecuteReader();
        var rows = new List<RecentEntry>();
        while (reader.Read())
            rows.Add(new(new ActivityEvent(Guid.Parse(reader.GetString(0)), reader.GetInt64(1), (ActivityState)reader.GetInt32(2),
                reader.IsDBNull(3) ? null : reader.GetString(3), reader.IsDBNull(4) ? null : reader.GetString(4),
                new DateTimeOffset(reader.GetInt64(5), TimeSpan.Zero), new DateTimeOffset(reader.GetInt64(6), TimeSpan.Zero), reader.GetBoolean(7)),
                (DeliveryState)reader.GetInt32(8), reader.GetBoolean(9)));
        return rows;
    }

    void Execute(string sql, params (string Name, object? Value)[] values)
    {
        using var command = Command(sql, values);
        command.ExecuteNonQuery();
    }

    SqliteCommand Command(string sql, params (string Name, object? Value)[] values)
    {
        var command = database.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    public void Dispose()
    {
        lock (gate)
        {
            disposed = true;
            timer.Dispose();
            installation.Dispose();
            delivery.Dispose();
            database.Dispose();
        }
    }
}
