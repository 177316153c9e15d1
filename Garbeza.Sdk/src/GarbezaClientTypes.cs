/*
 * Defines the SDK's client settings, small data records, and a verifier for signed control data.
 * SignedControlVerifier imports the root public key once, when it is constructed. For each
 * envelope it checks the operational certificate against that key and the expected purpose. It
 * then checks the envelope with the certificate's own public key, the expected nonce, the current
 * time and the allowed clock skew. Only after both checks pass is the payload deserialized, and
 * any failure throws CryptographicException.
 */
using Garbeza.Core;
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using System.Text.Json;

namespace Garbeza.Sdk;

internal readonly record struct ValidatedCachedSnapshot(SignedEnvelope Envelope, ControlSnapshot Snapshot);

public sealed class GarbezaClientOptions {
    /// <summary>
    /// These attributes take effect only when something runs DataAnnotations validation; the
    /// required keyword separately forces the value to be set at construction.
    /// </summary>
    [Required]
    public required Uri BaseAddress { get; init; }
    [Required]
    public required string ApiId { get; init; }
    [Required]
    public required string ApplicationId { get; init; }
    [Required]
    public required string EnvironmentId { get; init; }
    [Required]
    public required string RootPublicKey { get; init; }
    public string Channel { get; init; } = "stable";
    public TimeSpan ClockSkew { get; init; } = TimeSpan.FromMinutes(2);
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(30);
    public Uri? GitHubFallbackBaseAddress { get; init; }
    /// <summary>
    /// Defaults to an empty array rather than null, so reading it needs no null check unless an
    /// initializer sets it to null.
    /// </summary>
    public IReadOnlyList<Uri> GitHubFallbackBaseAddresses { get; init; } = Array.Empty<Uri>();
}

public sealed record ClientRuntime(string Version, string OperatingSystem, string Architecture, string TermsVersion = "1.0", string PrivacyVersion = "1.0");
public sealed record CachedControlSnapshot(SignedEnvelope Envelope, OperationalKeyCertificate Certificate, DateTimeOffset StoredAt);
public sealed record CachedFallbackSources(long Generation, IReadOnlyList<FallbackSource> Sources, DateTimeOffset StoredAt);
public sealed record PackageDownloadProgress(int SourceIndex, int SourceCount, long BytesReceived, long TotalBytes);
public sealed record ControlSyncResult(ControlSnapshot Snapshot, ControlSnapshotSource Source);

public sealed class SignedControlVerifier {
    private readonly TimeSpan _clockSkew;
    private readonly ECDsa _rootKey;

    public SignedControlVerifier(string rootPublicKey, TimeSpan clockSkew) {
        _clockSkew = clockSkew;
        _rootKey = Import(rootPublicKey);
    }

    /// <summary>
    /// Same checks as VerifyPayload, but always reads the payload as a ControlSnapshot; a JSON
    /// payload of null is reported as an empty payload.
    /// </summary>
    public ControlSnapshot Verify(SignedEnvelope envelope, OperationalKeyCertificate certificate, string expectedPurpose, string expectedNonce, DateTimeOffset now) {
        VerifyEnvelope(envelope, certificate, expectedPurpose, expectedNonce, now);
        return JsonSerializer.Deserialize<ControlSnapshot>(envelope.Payload, JsonDefaults.Options)
            ?? throw new CryptographicException("The signed payload is empty.");
    }

    public T VerifyPayload<T>(SignedEnvelope envelope, OperationalKeyCertificate certificate, string expectedPurpose, string expectedNonce, DateTimeOffset now) {
        VerifyEnvelope(envelope, certificate, expectedPurpose, expectedNonce, now);
        return JsonSerializer.Deserialize<T>(envelope.Payload, JsonDefaults.Options) ?? throw new CryptographicException("The signed payload is empty.");
    }

    private void VerifyEnvelope(SignedEnvelope envelope, OperationalKeyCertificate certificate, string expectedPurpose, string expectedNonce, DateTimeOffset now) {
        // The ordinal key id comparison runs first, so a mismatched id fails without checking the
        // certificate at all.
        if (!string.Equals(envelope.KeyId, certificate.KeyId, StringComparison.Ordinal) || !certificate.Verify(now, _rootKey, expectedPurpose))
            throw new CryptographicException("The operational signing certificate is invalid.");
        // The certificate's key lives only for this call and is disposed once the envelope check
        // returns or throws.
        using var signer = certificate.CreatePublicKey();
        if (!envelope.Verify(expectedPurpose, expectedNonce, now, signer, _clockSkew))
            throw new CryptographicException("The signed control envelope is invalid.");
    }

    private static ECDsa Import(string encoded) {
        var key = ECDsa.Create();
        // Expects a base64url-encoded SubjectPublicKeyInfo; the count of bytes read is discarded.
        key.ImportSubjectPublicKeyInfo(Base64Url.Decode(encoded), out _);
        return key;
    }
}
