/*
 * Defines the JSON request and response shapes that a client and server exchange for activation,
 * heartbeat, sync, connectivity challenges, feedback and release history. Each property is pinned
 * to a camelCase wire name through JsonPropertyName, so renaming a C# member does not change the
 * JSON. Most authenticated requests send an installation id together with a SignedEnvelope
 * receipt. The activation response returns a receipt with an OperationalKeyCertificate, and the
 * sync and challenge responses return a signed envelope with a certificate. Success bodies come
 * wrapped in ApiResponse, and failures come in ApiErrorResponse.
 */
using System.Text.Json.Serialization;
namespace Garbeza.Core;
/// <summary>
/// The snapshot travels as a signed envelope next to the certificate for its key, the same pairing
/// used by ActivateClientResponse and ConnectivityChallengeResponse.
/// </summary>
public sealed record ClientSyncResponse([property:JsonPropertyName("snapshot")] SignedEnvelope Snapshot,[property:JsonPropertyName("certificate")] OperationalKeyCertificate Certificate);
/// <summary>
/// Carries the same snapshot and certificate pair as ClientSyncResponse, plus five strings naming
/// the application, environment, channel, operating system and architecture the bundle belongs to.
/// </summary>
public sealed record GitHubFallbackBundle([property:JsonPropertyName("application")] string Application,[property:JsonPropertyName("environment")] string Environment,[property:JsonPropertyName("channel")] string Channel,[property:JsonPropertyName("operatingSystem")] string OperatingSystem,[property:JsonPropertyName("architecture")] string Architecture,[property:JsonPropertyName("snapshot")] SignedEnvelope Snapshot,[property:JsonPropertyName("certificate")] OperationalKeyCertificate Certificate);
/// <summary>
/// NotBefore and NotAfter default to null, so a JSON source that omits them deserializes with no
/// time bounds set.
/// </summary>
public sealed record FallbackSource([property:JsonPropertyName("id")] string Id,[property:JsonPropertyName("kind")] string Kind,[property:JsonPropertyName("baseUrl")] string BaseUrl,[property:JsonPropertyName("priority")] int Priority,[property:JsonPropertyName("notBefore")] DateTimeOffset? NotBefore=null,[property:JsonPropertyName("notAfter")] DateTimeOffset? NotAfter=null);
/// <summary>
/// String properties default to empty and Channel to "stable", so a body that omits them gets those
/// values instead of null; a missing InstallationId becomes Guid.Empty.
/// </summary>
public sealed class ClientHeartbeatRequest
{
    [JsonPropertyName("installationId")] public Guid InstallationId { get; init; }
    [JsonPropertyName("clientVersion")] public string ClientVersion { get; init; } = string.Empty;
    [JsonPropertyName("operatingSystem")] public string OperatingSystem { get; init; } = string.Empty;
    [JsonPropertyName("architecture")] public string Architecture { get; init; } = string.Empty;
    [JsonPropertyName("channel")] public string Channel { get; init; } = "stable";
    /// <summary>
    /// Defaults to a new SignedEnvelope rather than null when the field is absent.
    /// </summary>
    [JsonPropertyName("receipt")] public SignedEnvelope Receipt { get; init; } = new();
}

/// <summary>
/// The interval comes back as a whole number of seconds.
/// </summary>
public sealed record ClientHeartbeatResponse([property:JsonPropertyName("serverTime")] DateTimeOffset ServerTime, [property:JsonPropertyName("nextHeartbeatSeconds")] int NextHeartbeatSeconds);

public sealed class ConnectivityChallengeRequest
{
    /// <summary>
    /// Defaults to an empty string when absent; ConnectivityChallengePayload echoes this value back
    /// as RequestNonce.
    /// </summary>
    [JsonPropertyName("nonce")] public string Nonce { get; init; } = string.Empty;
}

/// <summary>
/// Binds the client's RequestNonce to a ServerNonce, the server time and the application and
/// environment ids, so a client can compare RequestNonce with the nonce it sent.
/// </summary>
public sealed record ConnectivityChallengePayload([property:JsonPropertyName("applicationId")] Guid ApplicationId, [property:JsonPropertyName("environmentId")] Guid EnvironmentId, [property:JsonPropertyName("requestNonce")] string RequestNonce, [property:JsonPropertyName("serverNonce")] string ServerNonce, [property:JsonPropertyName("serverTime")] DateTimeOffset ServerTime);
public sealed record ConnectivityChallengeResponse([property:JsonPropertyName("challenge")] SignedEnvelope Challenge, [property:JsonPropertyName("certificate")] OperationalKeyCertificate Certificate);

/// <summary>
/// What a fingerprint provider collected: the combined device id and the per-trait evidence.
/// </summary>
public sealed record FingerprintResult(FingerprintKind Kind, int Version, string DeviceId, IReadOnlyDictionary<string, IReadOnlyList<string>> Evidence);

/// <summary>
/// Carries a FingerprintResult's kind, version, device id and evidence as flat fields, together
/// with client and platform details and the accepted document versions.
/// </summary>
public sealed class ActivateClientRequest
{
    [JsonPropertyName("installationId")] public Guid InstallationId { get; init; }
    [JsonPropertyName("fingerprintKind")] public FingerprintKind FingerprintKind { get; init; }
    [JsonPropertyName("fingerprintVersion")] public int FingerprintVersion { get; init; }
    [JsonPropertyName("deviceId")] public string DeviceId { get; init; } = string.Empty;
    /// <summary>
    /// Evidence keys compare ordinally, so trait names are case-sensitive.
    /// </summary>
    [JsonPropertyName("evidence")] public Dictionary<string, List<string>> Evidence { get; init; } = new(StringComparer.Ordinal);
    [JsonPropertyName("clientVersion")] public string ClientVersion { get; init; } = string.Empty;
    [JsonPropertyName("operatingSystem")] public string OperatingSystem { get; init; } = string.Empty;
    [JsonPropertyName("architecture")] public string Architecture { get; init; } = string.Empty;
    /// <summary>
    /// Both accepted versions default to empty strings when the body omits them.
    /// </summary>
    [JsonPropertyName("acceptedTermsVersion")] public string AcceptedTermsVersion { get; init; } = string.Empty;
    [JsonPropertyName("acceptedPrivacyVersion")] public string AcceptedPrivacyVersion { get; init; } = string.Empty;
}

/// <summary>
/// The receipt is signed for "client-activation" with the installation id in "N" form as nonce;
/// the certificate certifies the key that signed it.
/// </summary>
public sealed record ActivateClientResponse([property:JsonPropertyName("installationId")] Guid InstallationId, [property:JsonPropertyName("receipt")] SignedEnvelope Receipt, [property:JsonPropertyName("certificate")] OperationalKeyCertificate Certificate);

/// <summary>
/// The heartbeat's fields plus the client's own nonce, which the signed snapshot must carry back.
/// </summary>
public sealed class ClientSyncRequest
{
    [JsonPropertyName("installationId")] public Guid InstallationId { get; init; }
    [JsonPropertyName("clientVersion")] public string ClientVersion { get; init; } = string.Empty;
    [JsonPropertyName("operatingSystem")] public string OperatingSystem { get; init; } = string.Empty;
    [JsonPropertyName("architecture")] public string Architecture { get; init; } = string.Empty;
    [JsonPropertyName("channel")] public string Channel { get; init; } = "stable";
    [JsonPropertyName("receipt")] public SignedEnvelope Receipt { get; init; } = new();
    /// <summary>
    /// Defaults to an empty string when absent, like the other string fields here.
    /// </summary>
    [JsonPropertyName("nonce")] public string Nonce { get; init; } = string.Empty;
}

/// <summary>
/// Sends only the installation id and receipt, the same identifying pair the heartbeat, sync and
/// feedback submission send.
/// </summary>
public sealed class ClientFeedbackHistoryRequest
{
    [JsonPropertyName("installationId")] public Guid InstallationId { get; init; }
    [JsonPropertyName("receipt")] public SignedEnvelope Receipt { get; init; } = new();
}

public sealed class SubmitFeedbackRequest
{
    [JsonPropertyName("installationId")] public Guid InstallationId { get; init; }
    [JsonPropertyName("receipt")] public SignedEnvelope Receipt { get; init; } = new();
    [JsonPropertyName("message")] public string Message { get; init; } = string.Empty;
}

/// <summary>
/// The upload token authorizes attachments to this one feedback thread.
/// </summary>
public sealed record SubmitFeedbackResponse([property:JsonPropertyName("feedbackId")] Guid FeedbackId, [property:JsonPropertyName("uploadToken")] string UploadToken);
/// <summary>
/// Size is a long, so attachment sizes past the int range fit.
/// </summary>
public sealed record FeedbackAttachmentResponse([property:JsonPropertyName("id")] Guid Id, [property:JsonPropertyName("fileName")] string FileName, [property:JsonPropertyName("contentType")] string ContentType, [property:JsonPropertyName("size")] long Size);
/// <summary>
/// No converter attribute is on Status, so its JSON form follows whatever serializer options are in
/// use.
/// </summary>
public sealed record ClientFeedbackThread([property:JsonPropertyName("id")] Guid Id, [property:JsonPropertyName("message")] string Message, [property:JsonPropertyName("status")] FeedbackStatus Status, [property:JsonPropertyName("createdAt")] DateTimeOffset CreatedAt);
/// <summary>
/// IsMandatory and PublishedAt are sent for each release in the history.
/// </summary>
public sealed record ReleaseHistoryItem([property:JsonPropertyName("id")] Guid Id, [property:JsonPropertyName("version")] string Version, [property:JsonPropertyName("releaseNotes")] string ReleaseNotes, [property:JsonPropertyName("isMandatory")] bool IsMandatory, [property:JsonPropertyName("publishedAt")] DateTimeOffset PublishedAt);

/// <summary>
/// Every success body wraps its value in "data".
/// </summary>
public sealed record ApiResponse<T>([property:JsonPropertyName("data")] T Data);
/// <summary>
/// Retryable defaults to false and RetryAfterSeconds to null, so an error that leaves out both
/// reads as not retryable with no suggested delay.
/// </summary>
public sealed record ApiError([property:JsonPropertyName("code")] string Code, [property:JsonPropertyName("message")] string Message, [property:JsonPropertyName("retryable")] bool Retryable = false, [property:JsonPropertyName("retryAfterSeconds")] int? RetryAfterSeconds = null);
/// <summary>
/// RequestId is nullable, so an error body may carry no request id.
/// </summary>
public sealed record ApiErrorResponse([property:JsonPropertyName("error")] ApiError Error, [property:JsonPropertyName("requestId")] string? RequestId);
