/*
 * Creates a P-256 ECDSA key pair for an installation, stored as Base64 strings, and signs UTF-8
 * text with its private key. Plain records carry installation identity, session tokens and
 * expiries, challenges and device-link state.
 */
using System.Security.Cryptography;
using System.Text;

namespace LifeLog.Windows.Core;

public sealed record InstallationKeys(Guid Id, string PublicKey, string PrivateKey)
{
	/// <summary>
	/// Stores the public key as SubjectPublicKeyInfo and the private key as PKCS#8, the format Sign
	/// imports.
	/// </summary>
	public static InstallationKeys Create()
	{
		using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
		return new InstallationKeys(
			Guid.NewGuid(),
			Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()),
			Convert.ToBase64String(key.ExportPkcs8PrivateKey()));
	}

	public string Sign(string message)
	{
		// No curve is given here because the PKCS#8 import supplies it.
		using var key = ECDsa.Create();
		key.ImportPkcs8PrivateKey(Convert.FromBase64String(PrivateKey), out _);
		// Hashes with SHA-256 and returns a DER-encoded signature, not fixed-length r||s.
		return Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(message), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
	}
}
public sealed record InstallationIdentity(Guid InstallationId, Guid DeviceId, DeviceKind Kind, Guid? UserId, Guid? PhoneDeviceId);

public sealed record InstallationSession(InstallationIdentity Installation, string AccessToken, DateTimeOffset AccessExpiresAt, string RefreshToken, DateTimeOffset RefreshExpiresAt);
public sealed record InstallationChallenge(Guid ChallengeId, string Message, DateTimeOffset ExpiresAt);
public sealed record DeviceLinkStatus(string State, InstallationIdentity Installation);
