/*
 * Immutable record that pairs a payload string with a signature string, both kept as text.
 */
namespace LifeLog.Windows.Updates;

public sealed record SignedEnvelope(string Payload, string Signature);
