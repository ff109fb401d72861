using System.Security.Cryptography;

namespace Alvavan.UI.Services;

/// <summary>
/// The "is this release actually signed?" question, factored out of [UpdateChecker]
/// so it can be tested and swapped for a real verifier. Only the
/// [NotConfiguredSignatureVerifier] ships today.
/// </summary>
public interface ISignatureVerifier
{
    SignatureStatus Verify(UpdateManifest manifest);
}

/// <summary>
/// Reports [SignatureStatus.NotConfigured] regardless of what the manifest advertises,
/// so an update from an unsigned feed is never treated as authenticated.
/// </summary>
public sealed class NotConfiguredSignatureVerifier : ISignatureVerifier
{
    /// <summary>
    /// The manifest is ignored, so the result is the same for every feed.
    /// </summary>
    public SignatureStatus Verify(UpdateManifest manifest) => SignatureStatus.NotConfigured;
}

/// <summary>
/// Distinct from signature: a sha256 mismatch means the package doesn't match the
/// checksum the manifest advertises.
/// </summary>
public interface IPackageVerifier
{
    bool VerifyChecksum(UpdateManifest manifest, byte[] packageBytes);
}

public sealed class Sha256PackageVerifier : IPackageVerifier
{
    public bool VerifyChecksum(UpdateManifest manifest, byte[] packageBytes)
    {
        // A SHA-256 digest is 32 bytes, which is 64 hex characters. Any other length fails before
        // hashing, so an empty Sha256 never matches.
        if (manifest.Sha256.Length != 64) return false;
        var actual = Convert.ToHexString(SHA256.HashData(packageBytes));
        // Convert.ToHexString emits uppercase, so the case-insensitive compare lets lowercase
        // manifest hashes match.
        return actual.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>Result of checking an update manifest's signature.</summary>
public enum SignatureStatus
{
    NotConfigured,
    Valid,
    Invalid,
}
