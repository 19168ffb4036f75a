namespace LifeLog.Windows.Core;

public static class ConnectionDefaults
{
    /// <summary>
    /// Const values are copied into calling assemblies at compile time, so changing this requires
    /// rebuilding them.
    /// </summary>
    public const string ProductionServer = "https://api.journal-server.example/";
}

public enum ActivityState { Active, Idle, Locked }
public enum PhoneState { Unpaired, Unknown, Online, Inactive, Unavailable, Denied }
public enum DeliveryState { Pending, Delivered, Unknown }
public enum DeviceKind { Windows, Android }

public interface IInstallationStore
{
    InstallationKeys LoadKeys();
    void SaveKeys(InstallationKeys keys);
    InstallationSession LoadSession();
    void SaveSession(InstallationSession session);
}
