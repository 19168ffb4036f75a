/*
 * Sends JSON requests to a validated endpoint and turns failures into typed errors. Every public
 * call goes through Send, which attaches a bearer token, serializes the body with Wire.Json, and
 * either deserializes the reply or throws a DeliveryException with the status, an error code and
 * any Retry-After delay. When built from an InstallationClient, each request uses that client's
 * session token, and a 401 leads to one renewal. Upload and Status also check that the returned
 * statuses match the events sent.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace LifeLog.Windows.Core;

public sealed class DeliveryException : Exception
{
    public DeliveryException(int status, string code, TimeSpan? retryAfter = null) : base(code) { Status = status; Code = code; RetryAfter = retryAfter; }
    public int Status { get; }
    public string Code { get; }
    public TimeSpan? RetryAfter { get; }
    /// <summary>
    /// Timeouts (408), throttling (429) and every 5xx count as transient, so 503 gives true while
    /// 400 or 409 gives false.
    /// </summary>
    public bool IsTransient => Status is 408 or 429 || Status >= 500;
}

public sealed class DeliveryClient : IDisposable
{
    /// <summary>
    /// Only these problem titles become the error code; any other title falls back to http_ plus
    /// the status, such as http_400.
    /// </summary>
    static readonly HashSet<string> KnownErrors = new() { "invalid_request", "unauthorized", "forbidden", "revision_conflict", "request_too_large", "queue_capacity", "rate_limit", "storage_unavailable", "https_required" };
    readonly HttpClient http; readonly InstallationClient? authorization;
    public Uri Endpoint { get; }
    public static Uri ValidateEndpoint(string text)
    {
        if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri) || (uri.Scheme != "https" && !(uri.Scheme == "http" && IsLoopback(uri))) || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0) throw new ArgumentException(UiText.Get("EndpointInvalid"));
        return new Uri(uri.AbsoluteUri.TrimEnd('/') + "/");
    }
    /// <summary>
    /// Uri.Host keeps the brackets of an IPv6 literal, so they are trimmed before parsing to
    /// recognize [::1].
    /// </summary>
    static bool IsLoopback(Uri uri) => uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || (IPAddress.TryParse(uri.Host.Trim('[', ']'), out var a) && IPAddress.IsLoopback(a));
    public DeliveryClient(string endpoint, string token, HttpMessageHandler? handler = null)
    {
        Endpoint = ValidateEndpoint(endpoint);
        if (token.Length != 64 || token.Any(char.IsWhiteSpace) || token.Any(char.IsControl)) throw new ArgumentException(UiText.Get("TokenInvalid"));
        // Without a supplied handler, redirects are refused; each request times out after 20
        // seconds, and replies are buffered up to 1 MiB (1 << 20 bytes).
        http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = Endpoint, Timeout = TimeSpan.FromSeconds(20), MaxResponseContentBufferSize = 1 << 20 };
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
    }
    /// <summary>
    /// The placeholder token only passes validation; each request carries the installation client's
    /// session token instead.
    /// </summary>
    public DeliveryClient(InstallationClient authorization) : this(authorization.Endpoint.AbsoluteUri, new string('0', 64)) => this.authorization = authorization;
    public Task<DeviceIdentity> Identity(CancellationToken cancellation = default) => Send<DeviceIdentity>(HttpMethod.Get, "v1/devices/me", null, cancellation);
    public Task<IconReceipt> UploadIcon(IconUpload icon, CancellationToken cancellation = default) => Send<IconReceipt>(HttpMethod.Post, "v1/icons", icon, cancellation);
    public async Task<List<ActivityStatus>> Upload(IReadOnlyList<ActivityEvent> events, CancellationToken cancellation = default)
    {
        var result = await Send<ReceiptBatch>(HttpMethod.Post, "v1/activity/batches", new ActivityBatch(events), cancellation);
        ValidateStatuses(events, result.Receipts); return result.Receipts;
    }
    public async Task<List<ActivityStatus>> Status(IReadOnlyList<ActivityEvent> events, CancellationToken cancellation = default)
    {
        var result = await Send<StatusBatch>(HttpMethod.Post, "v1/activity/status", new StatusRequest(events.Select(e => new EventVersion(e.EventId, e.Revision)).ToArray()), cancellation);
        ValidateStatuses(events, result.Statuses, true); return result.Statuses;
    }
    static void ValidateStatuses(IReadOnlyList<ActivityEvent> sent, List<ActivityStatus>? result, bool allowUnknown = false)
    {
        var expected = sent.Select(e => (e.EventId, e.Revision)).ToHashSet();
        // The reply must hold one non-null entry per distinct (EventId, Revision) pair sent, with
        // no pair repeated, and unless allowUnknown is set every pair must be one that was sent;
        // three events sent with two receipts back is a mismatch.
        if (result == null || result.Count != expected.Count || result.Any(r => r == null) || result.Select(r => (r.EventId, r.Revision)).Distinct().Count() != result.Count || result.Any(r => !allowUnknown && !expected.Contains((r.EventId, r.Revision)))) throw new InvalidDataException(UiText.Get("ReceiptMismatch"));
    }
    async Task<T> Send<T>(HttpMethod method, string route, object? body, CancellationToken cancellation, string? rejected = null)
    {
        // A rejected session token is renewed and the request is tried once more.
        var token = authorization is null ? null : (await authorization.EnsureSession(cancellation, rejected)).AccessToken;
        using var request = new HttpRequestMessage(method, route);
        if (token is not null) request.Headers.Authorization = new("Bearer", token);
        if (body is not null)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(body, Wire.Json);
            // Bodies over 262,144 bytes (256 KiB) are refused before any network call.
            if (bytes.Length > 262_144) throw new InvalidDataException(UiText.Get("BatchTooLarge"));
            request.Content = new ByteArrayContent(bytes); request.Content.Headers.ContentType = new("application/json");
        }
        using var response = await http.SendAsync(request, cancellation);
        // The retry passes the rejected token, so a second 401 skips this branch and ends as a
        // DeliveryException.
        if (response.StatusCode == HttpStatusCode.Unauthorized && token is not null && rejected is null) return await Send<T>(method, route, body, cancellation, token);
        if (!response.IsSuccessStatusCode)
        {
            string code = "http_" + (int)response.StatusCode;
            // A missing, non-string or unknown title keeps the http_ code, and a body that is not
            // JSON is ignored.
            try { using var problem = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellation)); if (problem.RootElement.TryGetProperty("title", out var title) && title.ValueKind == JsonValueKind.String && title.GetString() is { } known && KnownErrors.Contains(known)) code = known; }
            catch (JsonException) { }
            // An HTTP-date Retry-After becomes the span from now, which is negative if that date
            // has passed.
            var retry = response.Headers.RetryAfter?.Delta ?? (response.Headers.RetryAfter?.Date is { } date ? date - DateTimeOffset.UtcNow : null);
            throw new DeliveryException((int)response.StatusCode, code, retry);
        }
        // A JSON null body and malformed JSON both end as InvalidDataException, told apart by
        // their message.
        try { return await response.Content.ReadFromJsonAsync<T>(Wire.Json, cancellation) ?? throw new InvalidDataException(UiText.Get("EmptyResponse")); }
        catch (JsonException) { throw new InvalidDataException(UiText.Get("ResponseInvalid")); }
    }
    public void Dispose() => http.Dispose();
}
