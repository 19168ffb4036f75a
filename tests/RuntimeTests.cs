using LifeLog.Windows.Core;
using Microsoft.Data.Sqlite;

namespace LifeLog.Windows.Tests;

public class RuntimeTests : IDisposable
{
    readonly TempFolder folder = new();
    readonly DateTimeOffset start = new(new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Local));

    // Nothing listens on port 9, so the delivery cycle fails at once.
    ClientRuntime Open() => new(folder.Path, "http://127.0.0.1:9/", new MemoryStore());
    static Observation Using(string application, double idleMinutes = 0, bool locked = false, bool fullScreen = false, bool video = false) =>
        new(application, null, TimeSpan.FromMinutes(idleMinutes), locked, fullScreen, video);
    public void Dispose() { SqliteConnection.ClearAllPools(); folder.Dispose(); }

    [Fact]
    public void RecordsTheApplicationAndKeepsShortSwitchesInTheRunningEntry()
    {
        using var runtime = Open();
        runtime.SetPreferences(60, true, false);
        runtime.Record(Using("Editor"), start);
        Assert.Empty(runtime.Snapshot().Recent);
        runtime.SetCollecting(true);
        runtime.Record(Using("Editor"), start);
        runtime.Record(Using("Browser"), start.AddSeconds(10));
        Assert.Equal("Browser", (string)runtime.Snapshot().Current);
        runtime.Record(Using("Editor"), start.AddSeconds(40));
        var editor = Assert.Single(runtime.Snapshot().Recent).Event;
        Assert.Equal(("Editor", 3L, 40.0, false), (editor.Application, editor.Revision, (editor.EndedAt - editor.StartedAt).TotalSeconds, editor.IsFinal));

        runtime.Record(Using("Browser"), start.AddSeconds(50));
        runtime.Record(Using("Browser"), start.AddSeconds(110));
        var recent = runtime.Snapshot().Recent.Select(row => row.Event).ToList();
        Assert.Equal([("Browser", start.AddSeconds(50), start.AddSeconds(110), false), ("Editor", start, start.AddSeconds(50), true)],
            recent.Select(e => (e.Application, e.StartedAt, e.EndedAt, e.IsFinal)));
    }

    [Fact]
    public void IdleLockedAndFullScreenVideo()
    {
        using var runtime = Open();
        runtime.SetCollecting(true);
        var at = start;
        ActivityState Read(Observation observation)
        {
            runtime.Record(observation, at = at.AddSeconds(1));
            return runtime.Snapshot().Recent[0].Event.State;
        }
        runtime.SetPreferences(0, true, false);
        Assert.Equal(ActivityState.Normal, Read(Using("Player", idleMinutes: 4)));
        Assert.Equal(ActivityState.Idle, Read(Using("Player", idleMinutes: 5)));
        Assert.Equal(ActivityState.Normal, Read(Using("Player", idleMinutes: 6, fullScreen: true)));
        runtime.SetPreferences(0, true, true);
        Assert.Equal(ActivityState.Idle, Read(Using("Player", idleMinutes: 6, fullScreen: true)));
        Assert.Equal(ActivityState.Normal, Read(Using("Player", idleMinutes: 6, fullScreen: true, video: true)));
        runtime.SetPreferences(0, false, true);
        Assert.Equal(ActivityState.Idle, Read(Using("Player", idleMinutes: 6, fullScreen: true, video: true)));
        Assert.Equal("IdleCurrent", runtime.Snapshot().Current.Key);
        Assert.Equal(ActivityState.Locked, Read(Using("Player", locked: true)));
        Assert.Equal("SessionLocked", runtime.Snapshot().Current.Key);
        Assert.Null(runtime.Snapshot().Recent[0].Event.Application);
    }

    [Fact]
    public void SettingsAndEntriesSurviveARestartAndStoppingFinishes()
    {
        using (var runtime = Open())
        {
            runtime.SetCollecting(true);
            runtime.SetPreferences(30, false, true);
            runtime.SetExportFolder(folder.Path);
            runtime.SetStartup(false);
            runtime.SetAutomaticUpdates(false);
            runtime.SetLanguage("ru");
            Assert.Equal("ru", UiText.Culture.Name);
            runtime.SetLanguage("system");
            runtime.Record(Using("Editor"), start);
        }
        using (var runtime = Open())
        {
            Assert.Equal(new ClientSettings(true, folder.Path, 30, false, true, "system", false, false), runtime.Settings);
            var editor = Assert.Single(runtime.Snapshot().Recent).Event;
            Assert.Equal((true, 2L), (editor.IsFinal, editor.Revision));
            runtime.Record(Using("Browser"), start.AddMinutes(1));
            runtime.SetCollecting(false);
            var snapshot = runtime.Snapshot();
            Assert.Equal(("Paused", false), (snapshot.Current.Key, snapshot.Collecting));
            Assert.All(snapshot.Recent, row => Assert.True(row.Event.IsFinal));
            Assert.Equal(2, snapshot.Recent.Count);
        }
    }

    [Fact]
    public void StorageFailureStopsCollection()
    {
        using var runtime = Open();
        runtime.SetCollecting(true);
        runtime.Record(Using("Editor"), start);
        using (var other = new SqliteConnection($"Data Source={Path.Combine(folder.Path, "activity.db")}"))
        {
            other.Open();
            using var drop = other.CreateCommand();
            drop.CommandText = "DROP TABLE entries";
            drop.ExecuteNonQuery();
        }
        runtime.Record(Using("Editor"), start.AddSeconds(1));
        var snapshot = runtime.Snapshot();
        Assert.Equal((true, false, "StorageFailed"), (snapshot.StorageFailed, snapshot.Collecting, snapshot.Current.Key));
    }

    [Fact]
    public void ExportsTheDaysFinishedEntriesAsMarkdown()
    {
        using var runtime = Open();
        var export = Path.Combine(folder.Path, "markdown");
        runtime.SetExportFolder(export);
        runtime.SetPreferences(0, true, false);
        runtime.SetCollecting(true);
        runtime.Record(Using("Editor"), start);
        runtime.Record(Using("Browser"), start.AddMinutes(30));
        runtime.Record(Using("Browser"), start.AddMinutes(45));
        runtime.SetCollecting(false);
        Assert.Equal(["# 2026-12-01", "", "- 10:00:00–10:30:00 Editor (0:30:00)", "- 10:30:00–10:45:00 Browser (0:15:00)"],
            File.ReadAllLines(Path.Combine(export, "2026-12-01.md")));
        Assert.Equal("MarkdownWritten", runtime.Snapshot().Markdown!.Key);

        File.WriteAllText(Path.Combine(folder.Path, "file"), "");
        runtime.SetExportFolder(Path.Combine(folder.Path, "file"));
        runtime.SetCollecting(true);
        runtime.Record(Using("Editor"), start.AddHours(1));
        runtime.SetCollecting(false);
        Assert.Equal("MarkdownFailed", runtime.Snapshot().Markdown!.Key);
    }
}
