using System.Security.Cryptography;
using LifeLog.Windows.Updates;

namespace LifeLog.Windows.Tests;

public class UpdateTests : IDisposable
{
    readonly TempFolder folder = new();
    public void Dispose() => folder.Dispose();
    UpdateCoordinator Open(Stub stub, string version = "1.0.0", bool installed = true) => new(stub.Address, folder.Path, Version.Parse(version), installed);

    [Fact]
    public async Task DownloadsAndVerifiesANewerRelease()
    {
        await using var stub = await Stub.Start("--Updates:Version=1.2.0");
        var updates = Open(stub);
        await updates.Check(false);
        Assert.Equal((UpdatePhase.Available, "1.2.0"), (updates.State.Phase, updates.State.Version));
        var progress = new List<int>();
        updates.Changed += state => progress.Add(state.Progress);
        await updates.Download();
        Assert.Equal((UpdatePhase.ReadyToRestart, 100), (updates.State.Phase, updates.State.Progress));
        // More than two changes means progress was reported between the start and the end.
        Assert.True(progress.Count > 2);
        var file = File.ReadAllBytes(Path.Combine(folder.Path, "LifeLogSetup-1.2.0.exe"));
        Assert.Equal(200_000, file.Length);
    }

    [Fact]
    public async Task AManifestSignedWithAnotherKeyFailsTheCheck()
    {
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        await using var stub = await Stub.Start("--Updates:Version=1.2.0", "--Updates:SigningKey=" + Convert.ToBase64String(other.ExportPkcs8PrivateKey()));
        var updates = Open(stub);
        await updates.Check(true);
        Assert.Equal(UpdatePhase.CheckFailed, updates.State.Phase);
    }

    [Fact]
    public async Task AFileThatDiffersFromItsReleaseIsDeleted()
    {
        var installer = Path.Combine(folder.Path, "served.exe");
        File.WriteAllBytes(installer, new byte[1000]);
        await using var stub = await Stub.Start("--Updates:Version=1.2.0", "--Updates:Installer=" + installer);
        // The installer is rewritten after the stub started, so the bytes served no longer match
        // the release they are offered as.
        File.WriteAllBytes(installer, Enumerable.Repeat((byte)1, 1000).ToArray());
        var updates = Open(stub);
        // Passing true lets the check go on into the download, which is where the mismatch
        // surfaces.
        await updates.Check(true);
        Assert.Equal(UpdatePhase.DownloadFailed, updates.State.Phase);
        Assert.False(File.Exists(Path.Combine(folder.Path, "LifeLogSetup-1.2.0.exe")));
    }

    [Fact]
    public async Task ACancelledDownloadEndsCancelled()
    {
        await using var stub = await Stub.Start("--Updates:Version=1.2.0");
        var updates = Open(stub);
        await updates.Check(false);
        var download = updates.Download();
        // Cancelling before the download is awaited must end in Cancelled and leave no partial
        // file behind.
        updates.CancelDownload();
        await download;
        Assert.Equal(UpdatePhase.Cancelled, updates.State.Phase);
        Assert.False(File.Exists(Path.Combine(folder.Path, "LifeLogSetup-1.2.0.exe")));
    }

    [Fact]
    public async Task TheRunningVersionIsLatestAndACopyNotInstalledNeverChecks()
    {
        await using var stub = await Stub.Start("--Updates:Version=1.2.0");
        // A four-part version of the served release still counts as current.
        var updates = Open(stub, "1.2.0.0");
        await updates.Check(true);
        Assert.Equal(UpdatePhase.Idle, updates.State.Phase);
        Assert.NotNull(updates.State.CheckedAt);
        var portable = Open(stub, installed: false);
        await portable.Check(true);
        Assert.Equal(UpdatePhase.NoInstall, portable.State.Phase);
        // The first request came from the installed copy's check; the copy that is not installed
        // must add no manifest request of its own.
        Assert.DoesNotContain("/updates/windows.json", stub.Requests.Skip(1));
    }
}
