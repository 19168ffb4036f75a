/*
 * Immutable records describe one release, with an optional feed, and its installer file's name,
 * size and SHA-256 digest.
 */
using System.Text.Json.Serialization;

namespace LifeLog.Windows.Updates;

public sealed record ReleasePayload(
    int Schema,
    string AppId,
    string Channel,
    string? Feed,
    ReleaseFile Installer);

public sealed record ReleaseFile(string FileName, long Size, string Sha256);
