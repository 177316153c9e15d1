using System;
using System.Text.Json.Serialization;
using Garbeza.Core;
namespace Garbeza.Core;
/// <summary>
/// The snapshot travels with the certificate of the key that signed it, so a client can check the
/// signature without fetching the key separately.
/// </summary>
public sealed record ClientSyncResponse([property:JsonPropertyName("snapshot")] SignedEnvelope Snapshot,[property:JsonPropertyName("certificate")] OperationalKeyCertificate Certificate);
public sealed record GitHubFallbackBundle([property:JsonPropertyName("application")] string Application,[property:JsonPropertyName("environment")] string Environment,[property:JsonPropertyName("channel")] string Channel,[property:JsonPropertyName("operatingSystem")] string OperatingSystem,[property:JsonPropertyName("architecture")] string Architecture,[property:JsonPropertyName("snapshot")] SignedEnvelope Snapshot,[property:JsonPropertyName("certificate")] OperationalKeyCertificate Certificate);
/// <summary>
/// Both validity bounds are optional; a null bound leaves that side of the window open.
/// </summary>
public sealed record FallbackSource([property:JsonPropertyName("id")] string Id,[property:JsonPropertyName("kind")] string Kind,[property:JsonPropertyName("baseUrl")] string BaseUrl,[property:JsonPropertyName("priority")] int Priority,[property:JsonPropertyName("notBefore")] DateTimeOffset? NotBefore=null,[property:JsonPropertyName("notAfter")] DateTimeOffset? NotAfter=null);
public sealed class ClientHeartbeatRequest
{
    [JsonPropertyName("installationId")] public Guid InstallationId { get; init; }
    [JsonPropertyName("clientVersion")] public string ClientVersion { get; init; } = string.Empty;
    [JsonPropertyName("operatingSystem")] public string OperatingSystem { get; init; } = string.Empty;
    [JsonPropertyName("architecture")] public string Architecture { get; init; } = string.Empty;
    /// <summary>
    /// Requests that omit the channel are treated as "stable".
    /// </summary>
    [JsonPropertyName("channel")] public string Channel { get; init; } = "stable";
    /// <summary>
    /// The receipt defaults to an empty envelope rather than null, so a request that omits it still
    /// deserializes to a non-null value.
    /// </summary>
    [JsonPropertyName("receipt")] public SignedEnvelope Receipt { get; init; } = new();
}

public sealed record ClientHeartbeatResponse([property:JsonPropertyName("serverTime")] DateTimeOffset ServerTime, [property:JsonPropertyName("nextHeartbeatSeconds")] int NextHeartbeatSeconds);

public sealed class ConnectivityChallengeRequest
{
    [JsonPropertyName("nonce")] public string Nonce { get; init; } = string.Empty;
}

/// <summary>
/// The client's own nonce is echoed back inside the signed payload, which ties the response to this
/// one request and stops an old signed answer from being replayed.
/// </summary>
public sealed record ConnectivityChallengePayload([property:JsonPropertyName("applicationId")] Guid ApplicationId, [property:JsonPropertyName("environmentId")] Guid EnvironmentId, [property:JsonPropertyName("requestNonce")] string RequestNonce, [property:JsonPropertyName("serverNonce")] string ServerNonce, [property:JsonPropertyName("serverTime")] DateTimeOffset ServerTime);
public sealed record ConnectivityChallengeResponse([property:JsonPropertyName("challenge")] SignedEnvelope Challenge, [property:JsonPropertyName("certificate")] OperationalKeyCertificate Certificate);
