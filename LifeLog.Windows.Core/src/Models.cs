using System.Text.Json.Serialization;
using System.Text.Json.Nodes;

namespace LifeLog.Windows.Core;
public sealed record ActivityBatch(IReadOnlyList<ActivityEvent> Events);
public sealed record ActivityEvent(Guid EventId, long Revision, ActivityState State, string? Application, string? IconId, DateTimeOffset StartedAt, DateTimeOffset EndedAt, bool IsFinal);
public sealed record EventVersion(Guid EventId, long Revision);
public sealed record StatusRequest(IReadOnlyList<EventVersion> Events);
public sealed record ActivityStatus(Guid EventId, long Revision, Guid? DeliveryId, DeliveryState State);
public sealed record ReceiptBatch(List<ActivityStatus> Receipts);
public sealed record StatusBatch(List<ActivityStatus> Statuses);
public sealed record IconUpload(string Pixels);
public sealed record IconReceipt(string IconId);
/// <summary>
/// What the server knows of this device's paired phone.
/// </summary>
public sealed record DeviceIdentity(PhoneState Phone, DateTimeOffset? PhoneLastSeen);
public sealed record DeviceLink(Guid RequestId, string ApprovalCode, string CheckCode, DateTimeOffset ExpiresAt)
{
    /// <summary>
    /// The QR text carries only the request id and approval code, under these exact names;
    /// CheckCode and ExpiresAt are left out.
    /// </summary>
    public string QrPayload => System.Text.Json.JsonSerializer.Serialize(new { type = "lifelog-pairing", version = 2, requestId = RequestId, approvalCode = ApprovalCode });
}

public static class ConnectionDefaults
{
    /// <summary>
    /// Const values are copied into calling assemblies at compile time, so changing this requires
    /// rebuilding them.
    /// </summary>
    public const string ProductionServer = "https://api.journal-server.example/";
}

public enum ActivityState { Normal, Idle, Locked }
public enum PhoneState { Unpaired, Unknown, Active, Inactive, Unavailable, Revoked }
public enum DeliveryState { Pending, Delivered, Unknown }
public enum DeviceKind { Windows, Android }

public interface IInstallationStore
{
    InstallationKeys? LoadKeys();
    void SaveKeys(InstallationKeys keys);
    InstallationSession? LoadSession();
    void SaveSession(InstallationSession session);
    DeviceLink? LoadLink();
    void SaveLink(DeviceLink link);
    void ClearLink();
}
