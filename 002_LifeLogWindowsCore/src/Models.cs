using System.Text.Json.Serialization;
using System.Text.Json.Nodes;

namespace LifeLog.Windows.Core;
public sealed record ActivityBatch(IReadOnlyList<ActivityEvent> Events);
public sealed record StatusRequest(IReadOnlyList<EventVersion> Events);
public sealed record ActivityStatus(Guid EventId, long Revision, Guid? DeliveryId, DeliveryState State);
public sealed record ReceiptBatch(List<ActivityStatus> Receipts);
public sealed record StatusBatch(List<ActivityStatus> Statuses);
public sealed record DeviceLink(Guid RequestId, string ApprovalCode, string CheckCode, DateTimeOffset ExpiresAt)
{
    /// <summary>
    /// The QR text carries only the request id and approval code, under these exact names;
    /// CheckCode and ExpiresAt are left out.
    /// </summary>
    public string QrPayload => System.Text.Json.JsonSerializer.Serialize(new { type = "lifelog-pairing", version = 2, requestId = RequestId, approvalCode = ApprovalCode });
}
