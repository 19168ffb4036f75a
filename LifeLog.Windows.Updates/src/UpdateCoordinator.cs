using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LifeLog.Windows.Updates;

public enum UpdatePhase { Idle, Checking, Available, Downloading, ReadyToRestart, CheckFailed, DownloadFailed, InstallFailed, NoInstall, Cancelled }

public sealed record UpdateSnapshot(UpdatePhase Phase, string? Version, int Progress, DateTimeOffset? CheckedAt);

/// <summary>
/// Reads the signed release manifest at &lt;server&gt;updates/windows.json, downloads a newer installer
/// into the runtime's folder, verifies it and starts it. Changed may be raised off the UI thread.
/// </summary>
public sealed class UpdateCoordinator
{
    public const string AppId = "lifelog-windows";
    public const string Channel = "stable";
    /// <summary>
    /// The publisher's public key (P-256, SubjectPublicKeyInfo): manifests are signed with its
    /// private key.
    /// </summary>
    const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE13e48rw8WMJwsTi1EnDoSc6c8Zf1+mw61cGp1omm5MryRx3eAmMLFJ2+mUx4wKVij6kU2U+G+lUMJiW+MRgtOw==";
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(10) };
    readonly Uri manifest;
    readonly string directory;
    readonly Version current;
    ReleasePayload? release;
    string? installer;
    CancellationTokenSource? download;

    public UpdateSnapshot State { get; private set; }
    public event Action<UpdateSnapshot>? Changed;

    public UpdateCoordinator(string server, string directory, Version current, bool installed)
    {
        manifest = new Uri(new Uri(server), "updates/windows.json");
        this.directory = directory;
        this.current = new Version(current.Major, current.Minor, Math.Max(current.Build, 0));
        State = new(installed ? UpdatePhase.Idle : UpdatePhase.NoInstall, null, 0, null);
    }

    void Set(UpdateSnapshot state) { State = state; Changed?.Invoke(state); }

    public async Task Check(bool automatic)
    {
        if (State.Phase is UpdatePhase.NoInstall or UpdatePhase.Checking or UpdatePhase.Downloading) return;
        Set(new(UpdatePhase.Checking, null, 0, State.CheckedAt));
        try
        {
            var envelope = JsonSerializer.Deserialize<SignedEnvelope>(await http.GetStringAsync(manifest), Json)!;
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            if (!key.VerifyData(Encoding.UTF8.GetBytes(envelope.Payload), Convert.FromBase64String(envelope.Signature), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                throw new InvalidDataException("The manifest's signature does not match.");
            var payload = JsonSerializer.Deserialize<ReleasePayload>(envelope.Payload, Json)!;
            // The file name carries the version and becomes a local file name, so nothing else passes.
            var name = Regex.Match(payload.Installer.FileName, @"^LifeLogSetup-(\d+\.\d+\.\d+)\.exe$");
            if (payload.Schema != 1 || payload.AppId != AppId || payload.Channel != Channel || !name.Success)
                throw new InvalidDataException("The manifest is not this program's release.");
            var version = name.Groups[1].Value;
            if (Version.Parse(version) <= current) { Set(new(UpdatePhase.Idle, null, 0, DateTimeOffset.Now)); return; }
            release = payload;
            Set(new(UpdatePhase.Available, version, 0, DateTimeOffset.Now));
        }
        catch (Exception)
        {
            Set(new(UpdatePhase.CheckFailed, null, 0, State.CheckedAt));
            return;
        }
        if (automatic) await Download();
    }

    public async Task Download()
    {
        if (release is null || State.Phase == UpdatePhase.Downloading) return;
        var file = release.Installer;
        var path = Path.Combine(directory, file.FileName);
        using var cancel = download = new CancellationTokenSource();
        Set(State with { Phase = UpdatePhase.Downloading, Progress = 0 });
        try
        {
            Directory.CreateDirectory(directory);
            var uri = release.Feed is { } feed ? new Uri(new Uri(feed.TrimEnd('/') + "/"), file.FileName) : new Uri(manifest, file.FileName);
            using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancel.Token);
            response.EnsureSuccessStatusCode();
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var source = await response.Content.ReadAsStreamAsync(cancel.Token))
            await using (var target = File.Create(path))
            {
                var buffer = new byte[81920];
                long total = 0;
                for (int read; (read = await source.ReadAsync(buffer, cancel.Token)) > 0;)
                {
                    total += read;
                    if (total > file.Size) throw new InvalidDataException("The installer is larger than its release says.");
                    hash.AppendData(buffer, 0, read);
                    await target.WriteAsync(buffer.AsMemory(0, read), cancel.Token);
                    var progress = (int)(total * 100 / file.Size);
                    if (progress != State.Progress) Set(State with { Progress = progress });
                }
                if (total != file.Size || !Convert.ToHexString(hash.GetHashAndReset()).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The installer does not match its release.");
            }
            installer = path;
            Set(State with { Phase = UpdatePhase.ReadyToRestart, Progress = 100 });
        }
        catch (Exception exception)
        {
            File.Delete(path);
            var cancelled = exception is OperationCanceledException && cancel.IsCancellationRequested;
            Set(State with { Phase = cancelled ? UpdatePhase.Cancelled : UpdatePhase.DownloadFailed, Progress = 0 });
        }
        finally { download = null; }
    }

    public void CancelDownload() => download?.Cancel();

    /// <summary>
    /// Starts the downloaded installer silently; the App exits when this returns true.
    /// </summary>
    public bool StartInstaller()
    {
        try
        {
            Process.Start(new ProcessStartInfo(installer!, "/S") { UseShellExecute = true });
            return true;
        }
        catch (Exception)
        {
            Set(State with { Phase = UpdatePhase.InstallFailed });
            return false;
        }
    }
}
