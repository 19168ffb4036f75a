/*
 * Runs a device pairing flow through the installation client: Start posts a pairing request and
 * validates the reply, then Status and Cancel post that reply's RequestId to poll or end it.
 */
namespace LifeLog.Windows.Core;

using System.Net.Http.Json;

public sealed class DeviceLinkClient(InstallationClient auth) {
    public async Task<DeviceLink> Start(CancellationToken cancellation) {
        var start = await auth.Send<DeviceLink>(HttpMethod.Post, "v1/installation/pairing", null, cancellation);
        // Rejects an empty id, an approval code that is not 64 hex digits, a check code that is
        // not 6 ASCII digits, or an expiry not in the next six minutes; an expiry seven minutes
        // out throws.
        if (start.RequestId == Guid.Empty || start.ApprovalCode.Length != 64 || !start.ApprovalCode.All(Uri.IsHexDigit) ||
            start.CheckCode.Length != 6 || !start.CheckCode.All(char.IsAsciiDigit) || start.ExpiresAt <= DateTimeOffset.UtcNow ||
            start.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(6))
            throw new InvalidDataException(UiText.Get("QrInvalid"));
        return start;
    }
    public Task<DeviceLinkStatus> Status(Guid id, CancellationToken cancellation) => auth.Send<DeviceLinkStatus>(
        HttpMethod.Post, "v1/installation/pairing/status", new { RequestId = id }, cancellation);
    public Task<DeviceLinkStatus> Cancel(Guid id, CancellationToken cancellation) => auth.Send<DeviceLinkStatus>(
        HttpMethod.Post, "v1/installation/pairing/cancel", new { RequestId = id }, cancellation);
}
