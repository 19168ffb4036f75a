using System.Net;
using System.Text;
using LifeLog.Windows.Core;

namespace LifeLog.Windows.Tests;

public class ServerTests : IDisposable
{
    readonly TempFolder folder = new();
    readonly MemoryStore store = new();
    readonly DateTimeOffset start = DateTimeOffset.UtcNow;
    public void Dispose() { Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools(); folder.Dispose(); }

    static async Task<HttpResponseMessage> Pair(ClientRuntime runtime, Stub stub)
    {
        var approval = await stub.Approve(await runtime.StartPairing());
        Assert.Equal("linked", await runtime.PairingStatus());
        return approval;
    }

    [Fact]
    public async Task DeliversEntriesUntilThePhoneFetchesThem()
    {
        await using var stub = await Stub.Start();
        using var runtime = new ClientRuntime(folder.Path, stub.Address, store);
        runtime.SetCollecting(true);
        var icon = new byte[32 * 32 * 4];
        runtime.Record(new("Editor", icon, TimeSpan.Zero, false, false, false), start);
        await runtime.Sync();
        Assert.Equal(DeliveryState.Pending, Assert.Single(runtime.Snapshot().Recent).Delivery);
        runtime.Record(new("Editor", icon, TimeSpan.Zero, false, false, false), start.AddSeconds(1));
        await runtime.Sync();
        await stub.Fetch(await Pair(runtime, stub));
        await runtime.Sync();
        var snapshot = runtime.Snapshot();
        Assert.Equal((DeliveryState.Delivered, 2L), (snapshot.Recent[0].Delivery, snapshot.Recent[0].Event.Revision));
        Assert.Equal((true, PhoneState.Active, 0), (snapshot.ServerAvailable, snapshot.Phone, snapshot.Counts.Blocked));
        Assert.Single(stub.Requests, "/v1/icons");
    }

    [Fact]
    public async Task ARefusedBatchIsCountedAsBlocked()
    {
        await using var stub = await Stub.Start();
        using var runtime = new ClientRuntime(folder.Path, stub.Address, store);
        runtime.SetCollecting(true);
        runtime.Record(new(new string('x', 300), null, TimeSpan.Zero, false, false, false), start);
        await runtime.Sync();
        var snapshot = runtime.Snapshot();
        Assert.Equal((1, true, true), (snapshot.Counts.Blocked, snapshot.Recent[0].Blocked, snapshot.ServerAvailable));
        Assert.Equal(PhoneState.Unpaired, snapshot.Phone);
    }

    [Fact]
    public async Task PairingEndsLinkedOrCancelled()
    {
        await using var stub = await Stub.Start();
        using var runtime = new ClientRuntime(folder.Path, stub.Address, store);
        var cancelled = await runtime.StartPairing();
        Assert.Equal("pending", await runtime.PairingStatus());
        Assert.Equal("cancelled", await runtime.CancelPairing());
        Assert.Null(store.Link);
        Assert.Equal(HttpStatusCode.Forbidden, (await stub.Approve(cancelled)).StatusCode);
        Assert.True(runtime.CanPair);

        await Pair(runtime, stub);
        var snapshot = runtime.Snapshot();
        Assert.Equal((false, false, PhoneState.Active), (runtime.CanPair, snapshot.CanPair, snapshot.Phone));
        Assert.Null(store.Link);
    }

    [Fact]
    public async Task DeliveryThroughTheInstallationKeepsServerCodesAndTheSizeLimit()
    {
        await using var stub = await Stub.Start();
        var id = Guid.NewGuid();
        using (var first = new InstallationClient(stub.Address, "test", store))
            await new DeliveryClient(first).Upload([new(id, 2, ActivityState.Normal, "Editor", null, start, start, false)]);
        // A rejected token is renewed and the request sent again.
        store.Session = store.Session! with { AccessToken = new string('a', 64) };
        using var installation = new InstallationClient(stub.Address, "test", store);
        using var client = new DeliveryClient(installation);
        var refused = await Assert.ThrowsAsync<DeliveryException>(() => client.Upload([new(id, 1, ActivityState.Normal, "Editor", null, start, start, false)]));
        Assert.Equal("revision_conflict", refused.Code);
        stub.Requests.Clear();
        await Assert.ThrowsAsync<InvalidDataException>(() => client.Upload([new(id, 3, ActivityState.Normal, new string('x', 300_000), null, start, start, false)]));
        Assert.Empty(stub.Requests);
    }

    [Fact]
    public async Task AnUnreachableServerLeavesThePhoneUnavailable()
    {
        using var runtime = new ClientRuntime(folder.Path, "http://127.0.0.1:9/", store);
        await runtime.Sync();
        var snapshot = runtime.Snapshot();
        Assert.Equal((false, PhoneState.Unavailable, "ServerFailed"), (snapshot.ServerAvailable, snapshot.Phone, snapshot.ServerStatus!.Key));
    }

    [Fact]
    public async Task SessionsAreRenewedThroughRefreshAndAfterA401()
    {
        await using var stub = await Stub.Start();
        async Task<string[]> Identity()
        {
            stub.Requests.Clear();
            using var client = new InstallationClient(stub.Address, "test", store);
            await client.Identity();
            return stub.Requests.ToArray();
        }
        Assert.Equal(["/v1/auth/challenge", "/v1/auth/session", "/v1/installation"], await Identity());
        store.Session = store.Session! with { AccessExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-1) };
        Assert.Equal(["/v1/auth/refresh", "/v1/installation"], await Identity());
        store.Session = store.Session! with { AccessToken = new string('a', 64) };
        Assert.Equal(["/v1/installation", "/v1/auth/refresh", "/v1/installation"], await Identity());
    }

    /// <summary>
    /// Answers the pairing request itself, with a check code of five digits.
    /// </summary>
    sealed class MalformedPairing() : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation) =>
            request.RequestUri!.AbsolutePath.EndsWith("/pairing")
                ? Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(
                    $$"""{"requestId":"{{Guid.NewGuid()}}","approvalCode":"{{new string('a', 64)}}","checkCode":"12345","expiresAt":"{{DateTimeOffset.UtcNow.AddMinutes(5):O}}"}""",
                    Encoding.UTF8, "application/json") })
                : base.SendAsync(request, cancellation);
    }

    [Fact]
    public async Task AMalformedPairingReplyIsRefused()
    {
        await using var stub = await Stub.Start();
        using var client = new InstallationClient(stub.Address, "test", store, new MalformedPairing());
        await Assert.ThrowsAsync<InvalidDataException>(() => new DeviceLinkClient(client).Start(CancellationToken.None));
    }
}
