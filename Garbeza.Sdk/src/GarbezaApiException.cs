/*
 * Holds the details of a failed API call: a numeric status, an error code, the message, an
 * optional request id, and hints on whether and when a retry makes sense.
 */
namespace Garbeza.Sdk;

public sealed class GarbezaApiException(
    int statusCode,
    string code,
    string message,
    string? requestId = null,
    bool retryable = false,
    int? retryAfterSeconds = null,
    bool isUnstructuredResponse = false) : Exception(message) {
    public int StatusCode { get; } = statusCode;
    public string Code { get; } = code;
    public string? RequestId { get; } = requestId;
    public bool Retryable { get; } = retryable;
    /// <summary>
    /// Null when no wait time was given; otherwise the number of seconds a caller should wait
    /// before retrying.
    /// </summary>
    public int? RetryAfterSeconds { get; } = retryAfterSeconds;
    public bool IsUnstructuredResponse { get; } = isUnstructuredResponse;
}
