/*
 * Checks the signing primitives in Garbeza.Core: a signed envelope must verify only when its
 * purpose, nonce, time, key and payload all match, within the clock-skew bounds; its payload is
 * compared in canonical form; an operational key certificate is bound to a validity window, a
 * case-sensitive purpose and its root key; and Base64Url encodes without padding. Each envelope
 * test signs through Sign with one fixed payload. Reread alters an envelope as JSON before
 * verifying it again.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garbeza.Core;

namespace Garbeza.Tests;

public sealed class CoreSigningTests
{
    /// <summary>
    /// A fixed instant keeps every time check independent of the real clock.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// xUnit builds a new class instance per test, so each test signs with its own fresh key.
    /// </summary>
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// The payload's nested members are out of alphabetical order and hold a non-ASCII string,
    /// which the canonical JSON test reformats.
    /// </summary>
    private SignedEnvelope Sign(DateTimeOffset issuedAt, DateTimeOffset expiresAt) =>
        SignedEnvelope.Create("client-sync", "nonce-1", issuedAt, expiresAt, "key-1", new { alpha = 1, nested = new { z = true, a = "é" } }, _key);

    /// <summary>
    /// Round-trips the envelope through a mutable JSON tree so a test can change one member, as if
    /// the envelope had been altered in transit.
    /// </summary>
    private static SignedEnvelope Reread(SignedEnvelope envelope, Action<JsonNode> change)
    {
        var node = JsonSerializer.SerializeToNode(envelope, JsonDefaults.Options)!;
        change(node);
        return node.Deserialize<SignedEnvelope>(JsonDefaults.Options)!;
    }

    [Fact]
    public void Envelope_verifies_only_unchanged_for_its_purpose_nonce_time_and_key()
    {
        var envelope = Sign(Now, Now.AddHours(1));
        Assert.True(envelope.Verify("client-sync", "nonce-1", Now, _key));

        // Changing payload alpha from 1 to 2 leaves every other field intact, so only the
        // signature over the payload can reject it.
        Assert.False(Reread(envelope, node => node["payload"]!["alpha"] = 2).Verify("client-sync", "nonce-1", Now, _key));
        Assert.False(envelope.Verify("client-activation", "nonce-1", Now, _key));
        Assert.False(envelope.Verify("client-sync", "nonce-2", Now, _key));
        // Two hours on is past the one-hour expiry.
        Assert.False(envelope.Verify("client-sync", "nonce-1", Now.AddHours(2), _key));
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.False(envelope.Verify("client-sync", "nonce-1", Now, otherKey));
    }

    [Fact]
    public void Envelope_clock_skew_bounds_are_issued_at_most_now_plus_skew_and_expiry_after_now_minus_skew()
    {
        var skew = TimeSpan.FromMinutes(1);
        // The issue time may lead now by at most the skew: exactly now plus one minute passes, and
        // one second later fails.
        Assert.True(Sign(Now + skew, Now.AddHours(1)).Verify("client-sync", "nonce-1", Now, _key, skew));
        Assert.False(Sign(Now + skew + TimeSpan.FromSeconds(1), Now.AddHours(1)).Verify("client-sync", "nonce-1", Now, _key, skew));
        // Expiry must fall strictly after now minus the skew: one second after passes, and exactly
        // on it fails.
        Assert.True(Sign(Now.AddHours(-1), Now - skew + TimeSpan.FromSeconds(1)).Verify("client-sync", "nonce-1", Now, _key, skew));
        Assert.False(Sign(Now.AddHours(-1), Now - skew).Verify("client-sync", "nonce-1", Now, _key, skew));
    }

    [Fact]
    public void Canonical_json_verifies_a_payload_with_other_member_order_whitespace_and_escaping()
    {
        var envelope = Sign(Now, Now.AddHours(1));
        var reformatted = Reread(envelope, node => node["payload"] = JsonNode.Parse(
            "{ \"nested\" : { \"a\" : \"\\u00e9\",\n \"z\" : true }, \"alpha\" : 1 }"));

        Assert.True(reformatted.Verify("client-sync", "nonce-1", Now, _key));
    }

    [Fact]
    public void Certificate_window_is_inclusive_then_exclusive_purpose_is_ordinal_and_root_must_match()
    {
        using var root = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var notAfter = Now.AddDays(1);
        var certificate = OperationalKeyCertificate.Create("key-1", _key, ["client-sync"], Now, notAfter, root);

        Assert.True(certificate.Verify(Now, root, "client-sync"));
        // The window opens at notBefore inclusive, so one tick earlier fails; it closes at
        // notAfter exclusive.
        Assert.False(certificate.Verify(Now.AddTicks(-1), root, "client-sync"));
        Assert.True(certificate.Verify(notAfter.AddTicks(-1), root, "client-sync"));
        Assert.False(certificate.Verify(notAfter, root, "client-sync"));
        // Purposes compare ordinally, so a difference only in case fails.
        Assert.False(certificate.Verify(Now, root, "Client-Sync"));
        using var otherRoot = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.False(certificate.Verify(Now, otherRoot, "client-sync"));

        var malformed = JsonSerializer.SerializeToNode(certificate, JsonDefaults.Options)!;
        // An undecodable signature must make Verify return false rather than throw.
        malformed["rootSignature"] = "!!!";
        Assert.False(malformed.Deserialize<OperationalKeyCertificate>(JsonDefaults.Options)!.Verify(Now, root, "client-sync"));
    }

    [Fact]
    public void Base64Url_round_trips_without_padding_and_rejects_a_length_of_4n_plus_1()
    {
        byte[] bytes = [0xfb, 0xff, 0xfe, 0x01];
        var encoded = Base64Url.Encode(bytes);

        // Four bytes make six characters once the two padding signs are dropped, and the URL-safe
        // alphabet uses - and _ in place of + and /.
        Assert.Equal("-__-AQ", encoded);
        Assert.Equal(bytes, Base64Url.Decode(encoded));
        // Five characters leave one character of six bits, which cannot complete a byte.
        Assert.Throws<FormatException>(() => Base64Url.Decode("abcde"));
    }
}
