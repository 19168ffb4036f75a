using System.Collections.Concurrent;
using System.Net.Http.Json;
using LifeLog.Windows.Core;
using Microsoft.AspNetCore.Builder;

namespace LifeLog.Windows.Tests;

sealed class MemoryStore : IInstallationStore
{
    public InstallationKeys? Keys;
    public InstallationSession? Session;
    public DeviceLink? Link;
    public InstallationKeys? LoadKeys() => Keys;
    public void SaveKeys(InstallationKeys keys) => Keys = keys;
    public InstallationSession? LoadSession() => Session;
    public void SaveSession(InstallationSession session) => Session = session;
    public DeviceLink? LoadLink() => Link;
    public void SaveLink(DeviceLink link) => Link = link;
    public void ClearLink() => Link = null;
}

/// <summary>
/// The journal server stand-in on a loopback port, with the paths it was asked for.
/// </summary>
sealed class Stub : IAsyncDisposable
{
    readonly WebApplication app;
    public ConcurrentQueue<string> Requests { get; } = new();
    public string Address => app.Urls.First() + "/";
    readonly HttpClient phone = new();

    Stub(string[] settings)
    {
        app = JournalServer.Program.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning", .. settings]);
        app.Use(async (context, next) => { Requests.Enqueue(context.Request.Path); await next(); });
    }

    public static async Task<Stub> Start(params string[] settings)
    {
        var stub = new Stub(settings);
        await stub.app.StartAsync();
        return stub;
    }

    /// <summary>
    /// The phone approves a pairing with the QR's codes and the check code; returns its id.
    /// </summary>
    public async Task<HttpResponseMessage> Approve(DeviceLink link) =>
        await phone.PostAsJsonAsync(Address + "v1/phone/pairing", new { link.RequestId, link.ApprovalCode, link.CheckCode });

    public async Task Fetch(HttpResponseMessage approval)
    {
        var id = (await approval.Content.ReadFromJsonAsync<Dictionary<string, Guid>>())!["phoneId"];
        (await phone.PostAsync($"{Address}v1/phone/{id}/fetch", null)).EnsureSuccessStatusCode();
    }

    public async ValueTask DisposeAsync() { phone.Dispose(); await app.DisposeAsync(); }
}

sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("lifelog-").FullName;
    public void Dispose() => Directory.Delete(Path, true);
}
