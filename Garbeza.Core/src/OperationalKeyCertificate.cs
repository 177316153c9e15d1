/*
 * A root ECDSA key vouches for an operational public key, the purposes it may serve and a validity
 * window. Create fills these fields and signs a canonical JSON form of everything except the
 * signature with the root key. It then returns a copy that carries the signature. Verify rebuilds
 * the same bytes from the stored fields and checks the window, the purpose and the signature.
 * Base64Url provides the unpadded, URL-safe text form used for both the public key and the
 * signature.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace Garbeza.Core;

public sealed class OperationalKeyCertificate
{
    [JsonPropertyName("keyId")]
    public string KeyId { get; init; } = string.Empty;

    [JsonPropertyName("publicKey")]
    public string PublicKey { get; init; } = string.Empty;

    [JsonPropertyName("allowedPurposes")]
    public IReadOnlyList<string> AllowedPurposes { get; init; } = Array.Empty<string>();

    [JsonPropertyName("notBefore")]
    public DateTimeOffset NotBefore { get; init; }

    [JsonPropertyName("notAfter")]
    public DateTimeOffset NotAfter { get; init; }

    [JsonPropertyName("rootSignature")]
    public string RootSignature { get; init; } = string.Empty;

    public static OperationalKeyCertificate Create(
        string keyId,
        ECDsa operationKey,
        IEnumerable<string> allowedPurposes,
        DateTimeOffset notBefore,
        DateTimeOffset notAfter,
        ECDsa rootKey)
    {
        var unsigned = new OperationalKeyCertificate
        {
            KeyId = keyId,
            PublicKey = Base64Url.Encode(operationKey.ExportSubjectPublicKeyInfo()),
            AllowedPurposes = allowedPurposes.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray(),
            NotBefore = notBefore,
            NotAfter = notAfter
        };
        // The P1363 format is the raw r and s values joined at a fixed width, for example 64 bytes
        // on a P-256 key, rather than DER. Verify must use the same format, or every check fails.
        var signature = rootKey.SignData(
            unsigned.GetUnsignedBytes(),
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return unsigned.WithSignature(Base64Url.Encode(signature));
    }

    public bool Verify(DateTimeOffset now, ECDsa rootKey, string purpose)
    {
        // The window is half-open: a certificate is valid from NotBefore inclusive up to NotAfter
        // exclusive. The purpose must match exactly, including case.
        if (now < NotBefore ||
            now >= NotAfter ||
            !AllowedPurposes.Contains(purpose, StringComparer.Ordinal))
        {
            return false;
        }

        try
        {
            return rootKey.VerifyData(
                GetUnsignedBytes(),
                Base64Url.Decode(RootSignature),
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (FormatException)
        {
            // A signature that is not valid Base64Url counts as a failed check rather than an
            // error. Other exceptions still propagate.
            return false;
        }
    }

    public ECDsa CreatePublicKey()
    {
        var key = ECDsa.Create();
        // The number of bytes read is discarded. The caller owns the returned key and should
        // dispose it.
        key.ImportSubjectPublicKeyInfo(Base64Url.Decode(PublicKey), out _);
        return key;
    }

    private OperationalKeyCertificate WithSignature(string signature) => new()
    {
        KeyId = KeyId,
        PublicKey = PublicKey,
        AllowedPurposes = AllowedPurposes,
        NotBefore = NotBefore,
        NotAfter = NotAfter,
        RootSignature = signature
    };

    /// <summary>
    /// Both times are converted to UTC round-trip text, so the same instant given with different
    /// offsets signs identically. RootSignature is left out because it is the value being produced.
    /// These hand-written field names define the signed form and must not change.
    /// </summary>
    private byte[] GetUnsignedBytes() => CanonicalJson.SerializeToUtf8Bytes(new
    {
        keyId = KeyId,
        publicKey = PublicKey,
        allowedPurposes = AllowedPurposes,
        notBefore = NotBefore.ToUniversalTime().ToString("O"),
        notAfter = NotAfter.ToUniversalTime().ToString("O")
    });
}

public static class Base64Url
{
    public static string Encode(ReadOnlySpan<byte> bytes) =>
        Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

    public static byte[] Decode(string value)
    {
        var normalized = value.Replace('-', '+').Replace('_', '/');
        // Padding is rebuilt from the length. For example, "QQ" has length 2 and becomes "QQ==",
        // which decodes to one byte. A remainder of 1 cannot come from any byte count, so it is
        // rejected.
        normalized = (normalized.Length % 4) switch
        {
            0 => normalized,
            2 => normalized + "==",
            3 => normalized + "=",
            _ => throw new FormatException("Invalid Base64Url value.")
        };

        return Convert.FromBase64String(normalized);
    }
}
