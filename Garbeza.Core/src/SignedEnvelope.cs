/*
 * A JSON payload is wrapped with a purpose, nonce, issue and expiry times and a key id, and all of
 * them are signed together with ECDSA. Create serializes the payload, builds the bytes through
 * CreateUnsignedBytes and signs them. Verify first checks the version, purpose, nonce and time
 * window. It then rebuilds the same bytes from its own fields and checks the signature. Create and
 * Verify depend on the same byte layout, so any change to CreateUnsignedBytes breaks every
 * existing signature.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garbeza.Core;

public sealed class SignedEnvelope
{
    [JsonPropertyName("protocolVersion")]
    public int ProtocolVersion { get; init; } = 1;

    [JsonPropertyName("purpose")]
    public string Purpose { get; init; } = string.Empty;

    [JsonPropertyName("nonce")]
    public string Nonce { get; init; } = string.Empty;

    [JsonPropertyName("issuedAt")]
    public DateTimeOffset IssuedAt { get; init; }

    [JsonPropertyName("expiresAt")]
    public DateTimeOffset ExpiresAt { get; init; }

    [JsonPropertyName("keyId")]
    public string KeyId { get; init; } = string.Empty;

    /// <summary>
    /// The payload stays a raw JsonElement, so Verify canonicalizes exactly the structure that was
    /// received, without a typed round trip.
    /// </summary>
    [JsonPropertyName("payload")]
    public JsonElement Payload { get; init; }

    [JsonPropertyName("signature")]
    public string Signature { get; init; } = string.Empty;

    public static SignedEnvelope Create<T>(
        string purpose,
        string nonce,
        DateTimeOffset issuedAt,
        DateTimeOffset expiresAt,
        string keyId,
        T payload,
        ECDsa signingKey)
    {
        var payloadElement = JsonSerializer.SerializeToElement(payload, JsonDefaults.Options);
        var bytes = CreateUnsignedBytes(
            1,
            purpose,
            nonce,
            issuedAt,
            expiresAt,
            keyId,
            payloadElement);
        var signature = signingKey.SignData(
            bytes,
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

        return new SignedEnvelope
        {
            Purpose = purpose,
            Nonce = nonce,
            IssuedAt = issuedAt,
            ExpiresAt = expiresAt,
            KeyId = keyId,
            Payload = payloadElement,
            Signature = Base64Url.Encode(signature)
        };
    }

    public bool Verify(
        string expectedPurpose,
        string expectedNonce,
        DateTimeOffset now,
        ECDsa verificationKey,
        TimeSpan? allowedClockSkew = null)
    {
        // With the default one-minute skew and now at 12:00:00, an IssuedAt of 12:00:50 passes but
        // 12:01:30 fails. An ExpiresAt of 11:59:30 still passes because it is after 11:59:00.
        var skew = allowedClockSkew ?? TimeSpan.FromMinutes(1);
        if (ProtocolVersion != 1 ||
            !string.Equals(Purpose, expectedPurpose, StringComparison.Ordinal) ||
            !string.Equals(Nonce, expectedNonce, StringComparison.Ordinal) ||
            IssuedAt > now.Add(skew) ||
            ExpiresAt <= now.Subtract(skew) ||
            ExpiresAt <= IssuedAt)
        {
            return false;
        }

        try
        {
            var bytes = CreateUnsignedBytes(
                ProtocolVersion,
                Purpose,
                Nonce,
                IssuedAt,
                ExpiresAt,
                KeyId,
                Payload);
            // KeyId is part of the signed bytes but is not used here to pick a key. The caller
            // supplies verificationKey.
            return verificationKey.VerifyData(
                bytes,
                Base64Url.Decode(Signature),
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (FormatException)
        {
            // A signature that is not valid Base64Url returns false. Other exceptions propagate.
            return false;
        }
    }

    private static byte[] CreateUnsignedBytes(
        int protocolVersion,
        string purpose,
        string nonce,
        DateTimeOffset issuedAt,
        DateTimeOffset expiresAt,
        string keyId,
        JsonElement payload)
    {
        // The header fields are joined by newlines, and a trailing newline separates keyId from
        // the payload. Times are written as UTC round-trip text, so equal instants give equal
        // bytes whatever their offset.
        var header = Encoding.UTF8.GetBytes(
            $"{protocolVersion}\n{purpose}\n{nonce}\n{issuedAt.ToUniversalTime():O}\n{expiresAt.ToUniversalTime():O}\n{keyId}\n");
        // The payload bytes come from the same CanonicalJson serializer the certificate uses and
        // are appended directly after the header.
        var payloadBytes = CanonicalJson.SerializeToUtf8Bytes(payload);
        var buffer = new byte[header.Length + payloadBytes.Length];
        Buffer.BlockCopy(header, 0, buffer, 0, header.Length);
        Buffer.BlockCopy(payloadBytes, 0, buffer, header.Length, payloadBytes.Length);
        return buffer;
    }
}
