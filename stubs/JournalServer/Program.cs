// Stand-in for the journal server, for the phone that pairs with it, and for the update publisher:
// a small in-memory server to run and test the program on this machine. It is not the real server.
// Start: dotnet run --project stubs/JournalServer --urls http://127.0.0.1:5080
// Settings: Updates:Version (the release it offers, 1.0.1 by default), Updates:Installer (a file served
// as the installer, read at each download; random bytes by default), Updates:SigningKey (PKCS#8,
// base64; the stand-in publisher's key by default).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using LifeLog.Windows.Core;
using LifeLog.Windows.Updates;

namespace JournalServer;

public static class Program
{
    const string PublisherKey = "MIGHAgEAMBMGByqGSM49AgEGCCqGSM49AwEHBG0wawIBAQQgNgvofuAMrjL1PK5rCpPQBdybbUX4F4VexdBCTvCprX+hRANCAATXd7jyvDxYwnCxOLUScOhJzpzxl/X6bDrVwanWiabkyvJHHd4CYwsUnb6ZTHjApWKPqRTZT4b6VQwmJb4xGC07";

    public static void Main(string[] args) => Create(args).Run();

    sealed class Installation(Guid id, string publicKey)
    {
        public Guid Id = id, DeviceId = Guid.NewGuid();
        public string PublicKey = publicKey, Refresh = "";
        public Guid? UserId, PhoneId;
        public bool Revoked;
        public DateTimeOffset? LastSeen;
        public Dictionary<Guid, (ActivityEvent Event, Guid DeliveryId, bool Delivered)> Events = [];
        public InstallationIdentity Identity => new(Id, DeviceId, DeviceKind.Windows, UserId, PhoneId);
    }
    sealed record Link(Installation Owner, DeviceLink Code) { public string State = "pending"; }
    sealed record ChallengeRequest(Guid InstallationId, string Platform, string Name, string PublicKey);
    sealed record SessionRequest(Guid ChallengeId, string Signature);
    sealed record RefreshRequest(Guid InstallationId, string RefreshToken);
    sealed record LinkRequest(Guid RequestId);
    sealed record Approval(Guid RequestId, string ApprovalCode, string CheckCode);

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, false)));
        var app = builder.Build();
        var installations = new Dictionary<Guid, Installation>();
        var challenges = new Dictionary<Guid, (Installation Owner, string Message)>();
        var tokens = new Dictionary<string, (Installation Owner, DateTimeOffset Expires)>();
        var links = new Dictionary<Guid, Link>();
        var icons = new HashSet<string>();
        var gate = new object();
        static string Hex(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));
        static IResult Refuse(string code, int status) => Results.Problem(title: code, statusCode: status);
        InstallationSession Issue(Installation owner)
        {
            var access = Hex(32);
            owner.Refresh = Hex(32);
            tokens[access] = (owner, DateTimeOffset.UtcNow.AddMinutes(15));
            return new(owner.Identity, access, tokens[access].Expires, owner.Refresh, DateTimeOffset.UtcNow.AddDays(30));
        }
        // Each authorized route runs under the lock with the installation that the bearer token names.
        IResult Authorized(HttpRequest request, Func<Installation, IResult> handle)
        {
            lock (gate)
                return tokens.TryGetValue(request.Headers.Authorization.ToString().Replace("Bearer ", ""), out var token) && token.Expires > DateTimeOffset.UtcNow
                    ? handle(token.Owner) : Refuse("unauthorized", 401);
        }
        Link? OwnLink(Installation owner, Guid id) => links.TryGetValue(id, out var link) && link.Owner == owner ? link : null;

        app.MapPost("/v1/auth/challenge", (ChallengeRequest request) =>
        {
            lock (gate)
            {
                if (!installations.TryGetValue(request.InstallationId, out var owner))
                    installations[request.InstallationId] = owner = new(request.InstallationId, request.PublicKey);
                if (owner.PublicKey != request.PublicKey) return Refuse("forbidden", 403);
                var id = Guid.NewGuid();
                var message = $"lifelog-auth-v1\n{owner.Id:D}\n{id:D}\n{Hex(16)}";
                challenges[id] = (owner, message);
                return Results.Ok(new InstallationChallenge(id, message, DateTimeOffset.UtcNow.AddMinutes(5)));
            }
        });
        app.MapPost("/v1/auth/session", (SessionRequest request) =>
        {
            lock (gate)
            {
                if (!challenges.Remove(request.ChallengeId, out var challenge)) return Refuse("unauthorized", 401);
                using var key = ECDsa.Create();
                key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(challenge.Owner.PublicKey), out _);
                return key.VerifyData(Encoding.UTF8.GetBytes(challenge.Message), Convert.FromBase64String(request.Signature), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)
                    ? Results.Ok(Issue(challenge.Owner)) : Refuse("unauthorized", 401);
            }
        });
        app.MapPost("/v1/auth/refresh", (RefreshRequest request) =>
        {
            lock (gate)
                return installations.TryGetValue(request.InstallationId, out var owner) && owner.Refresh == request.RefreshToken
                    ? Results.Ok(Issue(owner)) : Refuse("unauthorized", 401);
        });
        app.MapGet("/v1/installation", (HttpRequest http) => Authorized(http, owner => Results.Ok(owner.Identity)));
        app.MapPost("/v1/installation/pairing", (HttpRequest http) => Authorized(http, owner =>
        {
            var code = new DeviceLink(Guid.NewGuid(), Hex(32), RandomNumberGenerator.GetInt32(1_000_000).ToString("D6"), DateTimeOffset.UtcNow.AddMinutes(5));
            links[code.RequestId] = new(owner, code);
            return Results.Ok(code);
        }));
        app.MapPost("/v1/installation/pairing/status", (HttpRequest http, LinkRequest request) => Authorized(http, owner =>
        {
            if (OwnLink(owner, request.RequestId) is not { } link) return Refuse("invalid_request", 404);
            if (link.State == "pending" && link.Code.ExpiresAt <= DateTimeOffset.UtcNow) link.State = "expired";
            return Results.Ok(new DeviceLinkStatus(link.State, owner.Identity));
        }));
        app.MapPost("/v1/installation/pairing/cancel", (HttpRequest http, LinkRequest request) => Authorized(http, owner =>
        {
            if (OwnLink(owner, request.RequestId) is not { } link) return Refuse("invalid_request", 404);
            if (link.State == "pending") link.State = "cancelled";
            return Results.Ok(new DeviceLinkStatus(link.State, owner.Identity));
        }));
        // A phone seen within ten minutes is active.
        app.MapGet("/v1/devices/me", (HttpRequest http) => Authorized(http, owner => Results.Ok(new DeviceIdentity(
            owner.PhoneId is null ? owner.Revoked ? PhoneState.Revoked : PhoneState.Unpaired
            : owner.LastSeen > DateTimeOffset.UtcNow.AddMinutes(-10) ? PhoneState.Active : PhoneState.Inactive, owner.LastSeen))));
        app.MapPost("/v1/icons", (HttpRequest http, IconUpload icon) => Authorized(http, owner =>
        {
            var pixels = new byte[32 * 32 * 4];
            if (!Convert.TryFromBase64String(icon.Pixels, pixels, out var length) || length != pixels.Length) return Refuse("invalid_request", 400);
            var id = Convert.ToHexStringLower(SHA256.HashData(pixels));
            icons.Add(id);
            return Results.Ok(new IconReceipt(id));
        }));
        app.MapPost("/v1/activity/batches", (HttpRequest http, ActivityBatch batch) => Authorized(http, owner =>
        {
            if (batch.Events.Count > 500) return Refuse("request_too_large", 413);
            if (batch.Events.Any(e => e.Revision < 1 || e.EndedAt < e.StartedAt || e.Application?.Length > 256 || e.IconId is { } icon && !icons.Contains(icon)))
                return Refuse("invalid_request", 400);
            if (batch.Events.Any(e => owner.Events.TryGetValue(e.EventId, out var kept) && kept.Event.Revision > e.Revision))
                return Refuse("revision_conflict", 409);
            var receipts = new List<ActivityStatus>();
            foreach (var e in batch.Events)
            {
                var kept = owner.Events.TryGetValue(e.EventId, out var old) ? old : (Event: e, DeliveryId: Guid.NewGuid(), Delivered: false);
                owner.Events[e.EventId] = kept = kept.Event.Revision == e.Revision ? kept : (e, kept.DeliveryId, false);
                receipts.Add(new(e.EventId, e.Revision, kept.DeliveryId, kept.Delivered ? DeliveryState.Delivered : DeliveryState.Pending));
            }
            return Results.Ok(new ReceiptBatch(receipts.DistinctBy(r => (r.EventId, r.Revision)).ToList()));
        }));
        app.MapPost("/v1/activity/status", (HttpRequest http, StatusRequest request) => Authorized(http, owner =>
            Results.Ok(new StatusBatch(request.Events.DistinctBy(v => (v.EventId, v.Revision)).Select(v =>
                owner.Events.TryGetValue(v.EventId, out var kept) && kept.Event.Revision == v.Revision
                    ? new ActivityStatus(v.EventId, v.Revision, kept.DeliveryId, kept.Delivered ? DeliveryState.Delivered : DeliveryState.Pending)
                    : new ActivityStatus(v.EventId, v.Revision, null, DeliveryState.Unknown)).ToList()))));

        // The phone's side: it approves a pairing with the QR's codes and the check code, fetches
        // the queued entries and can revoke itself.
        app.MapPost("/v1/phone/pairing", (Approval approval) =>
        {
            lock (gate)
            {
                if (!links.TryGetValue(approval.RequestId, out var link) || link.State != "pending" || link.Code.ExpiresAt <= DateTimeOffset.UtcNow
                    || link.Code.ApprovalCode != approval.ApprovalCode || link.Code.CheckCode != approval.CheckCode)
                    return Refuse("forbidden", 403);
                var owner = link.Owner;
                link.State = "linked";
                (owner.PhoneId, owner.Revoked, owner.LastSeen) = (Guid.NewGuid(), false, DateTimeOffset.UtcNow);
                owner.UserId ??= Guid.NewGuid();
                return Results.Ok(new { PhoneId = owner.PhoneId });
            }
        });
        Installation? Phone(Guid phone) => installations.Values.FirstOrDefault(owner => owner.PhoneId == phone);
        app.MapPost("/v1/phone/{phone:guid}/fetch", (Guid phone) =>
        {
            lock (gate)
            {
                if (Phone(phone) is not { } owner) return Refuse("forbidden", 403);
                owner.LastSeen = DateTimeOffset.UtcNow;
                var queued = owner.Events.Values.Where(kept => !kept.Delivered).ToList();
                foreach (var kept in queued) owner.Events[kept.Event.EventId] = kept with { Delivered = true };
                return Results.Ok(queued.Select(kept => kept.Event).ToList());
            }
        });
        app.MapPost("/v1/phone/{phone:guid}/revoke", (Guid phone) =>
        {
            lock (gate)
            {
                if (Phone(phone) is not { } owner) return Refuse("forbidden", 403);
                (owner.PhoneId, owner.Revoked) = (null, true);
                return Results.NoContent();
            }
        });

        // The update publisher: a manifest signed at start for the installer file that it serves.
        var version = app.Configuration["Updates:Version"] ?? "1.0.1";
        var installer = app.Configuration["Updates:Installer"];
        var standIn = RandomNumberGenerator.GetBytes(200_000);
        byte[] Installer() => installer is null ? standIn : File.ReadAllBytes(installer);
        var bytes = Installer();
        var fileName = $"LifeLogSetup-{version}.exe";
        var payload = JsonSerializer.Serialize(new ReleasePayload(1, UpdateCoordinator.AppId, UpdateCoordinator.Channel, null,
            new(fileName, bytes.Length, Convert.ToHexStringLower(SHA256.HashData(bytes)))), JsonSerializerOptions.Web);
        using (var signer = ECDsa.Create())
        {
            signer.ImportPkcs8PrivateKey(Convert.FromBase64String(app.Configuration["Updates:SigningKey"] ?? PublisherKey), out _);
            var manifest = new SignedEnvelope(payload, Convert.ToBase64String(signer.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)));
            app.MapGet("/updates/windows.json", () => Results.Ok(manifest));
        }
        app.MapGet("/updates/{file}", (string file) => file == fileName ? Results.File(Installer(), "application/octet-stream") : Results.NotFound());
        return app;
    }
}
