/*
 * Keeps an authenticated session for a Windows installation and sends JSON requests with a bearer
 * token to the configured endpoint. EnsureSession returns the cached session, refreshes it, or
 * falls back to signing a server challenge, then validates the result and persists it through the
 * store. Send and Identity build on EnsureSession, and every HTTP call goes through Raw. The
 * session field is shared state guarded by a one-slot semaphore.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
namespace LifeLog.Windows.Core;
public sealed class InstallationClient : IDisposable
{
    private readonly IInstallationStore store;
    private readonly HttpClient http;
    private readonly SemaphoreSlim gate = new(1);
    private readonly string name;
    /// <summary>
    /// Loaded from the store at construction and replaced only after a store write succeeds.
    /// </summary>
    private InstallationSession? session;
    public Uri Endpoint { get; }
    public bool HasIdentity => store.LoadKeys() != null;
    public InstallationIdentity? SavedIdentity => session?.Installation;
    public InstallationClient(string endpoint, string name, IInstallationStore store, HttpMessageHandler? handler = null)
    {
        this.store = store; this.name = name;
        session = store.LoadSession();
        Endpoint = DeliveryClient.ValidateEndpoint(endpoint);
        // Construction fails when a session was saved but its keys are gone, rather than leaving
        // EnsureSession to create fresh keys beside the old session.
        if (session != null && store.LoadKeys() is null) throw new InvalidDataException(UiText.Get("KeyMissing"));
        // With redirects off, a 3xx reply is not a success status, so Raw turns it into a
        // DeliveryException instead of following it.
        http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false })
        {
            BaseAddress = Endpoint, Timeout = TimeSpan.FromSeconds(20),
            MaxResponseContentBufferSize = 1048576
        };
    }
    public async Task<InstallationSession> EnsureSession(CancellationToken cancellation = default, string? rejectedToken = null)
    {
        await gate.WaitAsync(cancellation);
        try
        {
            // The cached session is reused only while more than 30 seconds of access remain and
            // its token is not the one just rejected. For example, if it expires at 12:00:20 and
            // the time is 12:00:00, it is renewed.
            if (session is { AccessExpiresAt: var access } && access > DateTimeOffset.UtcNow.AddSeconds(30) && session.AccessToken != rejectedToken)
                return session;
            var keys = store.LoadKeys();
            if (keys is null) { keys = InstallationKeys.Create(); store.SaveKeys(keys); }
            InstallationSession? next = null;
            // Refresh is tried only while the refresh token is unexpired. A 401 is swallowed so
            // the challenge path runs, and any other failure propagates.
            if (session is { RefreshExpiresAt: var refresh } && refresh > DateTimeOffset.UtcNow)
                try
                {
                    next = await Raw<InstallationSession>(HttpMethod.Post, "v1/auth/refresh",
                        new { InstallationId = keys.Id, RefreshToken = session.RefreshToken }, null, cancellation);
                }
                catch (DeliveryException exception) when (exception.Status == 401) { }
            if (next is null)
            {
                var challenge = await Raw<InstallationChallenge>(HttpMethod.Post, "v1/auth/challenge",
                    new { InstallationId = keys.Id, Platform = "windows", Name = name, PublicKey = keys.PublicKey }, null, cancellation);
                // Before the key signs the message, it must start with the fixed prefix, the key
                // Id and the challenge Id, each ending in a newline. It must also be at most 256
                // characters long and not yet expired.
                var expected = $"lifelog-auth-v1\n{keys.Id:D}\n{challenge.ChallengeId:D}\n";
                if (!challenge.Message.StartsWith(expected, StringComparison.Ordinal)
                    || challenge.Message.Length > 256 || challenge.ExpiresAt <= DateTimeOffset.UtcNow)
                    throw new InvalidDataException(UiText.Get("ChallengeInvalid"));
                next = await Raw<InstallationSession>(HttpMethod.Post, "v1/auth/session",
                    new { ChallengeId = challenge.ChallengeId, Signature = keys.Sign(challenge.Message) }, null, cancellation);
            }
            // A session is accepted only if it names this key's installation and the Windows kind
            // and has a non-empty device. Both tokens must be 64 hex characters, and access must
            // expire in the future but within 16 minutes. When a session is replaced, the device
            // must stay the same, and so must the user once one was recorded.
            if (next.Installation.InstallationId != keys.Id || next.Installation.Kind != DeviceKind.Windows
                || next.Installation.DeviceId == Guid.Empty || next.AccessToken.Length != 64 || next.RefreshToken.Length != 64
                || !next.AccessToken.All(Uri.IsHexDigit) || !next.RefreshToken.All(Uri.IsHexDigit)
                || next.AccessExpiresAt <= DateTimeOffset.UtcNow || next.AccessExpiresAt > DateTimeOffset.UtcNow.AddMinutes(16)
                || (session != null && (session.Installation.DeviceId != next.Installation.DeviceId
                    || (session.Installation.UserId is { } owner && owner != next.Installation.UserId))))
                throw new InvalidDataException(UiText.Get("DeviceMismatch"));
            store.SaveSession(next); session = next; return next;
        }
        finally { gate.Release(); }
    }
    public async Task<T> Send<T>(HttpMethod method, string route, object? body = null,
        CancellationToken cancellation = default)
    {
        InstallationSession current = await EnsureSession(cancellation);
        try { return await Raw<T>(method, route, body, current.AccessToken, cancellation); }
        catch (DeliveryException exception) when (exception.Status == 401)
        {
            // Passing the rejected token forces renewal even if the cached expiry still looks
            // valid. There is only one retry, so a second 401 propagates.
            current = await EnsureSession(cancellation, current.AccessToken);
            return await Raw<T>(method, route, body, current.AccessToken, cancellation);
        }
    }
    public async Task<InstallationIdentity> Identity(CancellationToken cancellation = default)
    {
        var identity = await Send<InstallationIdentity>(HttpMethod.Get, "v1/installation", cancellation: cancellation);
        // The request above runs outside the gate because EnsureSession takes it, and
        // SemaphoreSlim is not reentrant.
        await gate.WaitAsync(cancellation);
        try
        {
            // Because && binds tighter than ||, the user is compared only when the session already
            // records one.
            if (session is null || identity.InstallationId != session.Installation.InstallationId
                || identity.DeviceId != session.Installation.DeviceId || identity.Kind != DeviceKind.Windows
                || session.Installation.UserId is { } owner && identity.UserId != owner)
                throw new InvalidDataException(UiText.Get("OwnerChanged"));
            // The record copy keeps the existing tokens and replaces only the identity.
            var updated = session with { Installation = identity };
            store.SaveSession(updated); session = updated;
        }
        finally { gate.Release(); }
        return identity;
    }
    private async Task<T> Raw<T>(HttpMethod method, string route, object? body, string? token, CancellationToken cancellation)
    {
        using var request = new HttpRequestMessage(method, route);
        if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body != null) request.Content = JsonContent.Create(body, options: Wire.Json);
        using HttpResponseMessage response = await http.SendAsync(request, cancellation);
        // The status code, an "http_" code string and any Retry-After delta are carried to callers
        // such as the 401 handlers above.
        if (!response.IsSuccessStatusCode)
            throw new DeliveryException((int)response.StatusCode, $"http_{(int)response.StatusCode}",
                response.Headers.RetryAfter?.Delta);
        // A body that deserializes to null, such as a literal JSON null, is rejected.
        return await response.Content.ReadFromJsonAsync<T>(Wire.Json, cancellation)
            ?? throw new InvalidDataException(UiText.Get("EmptyResponse"));
    }
    /// <summary>
    /// HttpClient disposes the handler it was built with, including one supplied by the caller.
    /// </summary>
    public void Dispose() => http.Dispose();
}
