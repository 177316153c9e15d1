/*
 * Fixed error-code strings held as compile-time constants, with no logic. Const values are copied
 * into every assembly that uses them when it is compiled, so changing a string needs a rebuild of
 * those consumers. Every value but one is its member name in upper snake case, for example
 * ResourceNotFound is "RESOURCE_NOT_FOUND".
 */
namespace Garbeza.Core;

public static class ErrorCodes
{
    public const string RequestInvalid = "REQUEST_INVALID";
    public const string ProtocolUnsupported = "PROTOCOL_UNSUPPORTED";
    public const string ApplicationUnknown = "APPLICATION_UNKNOWN";
    public const string EnvironmentUnknown = "ENVIRONMENT_UNKNOWN";
    public const string AuthenticationRequired = "AUTHENTICATION_REQUIRED";
    public const string AuthorizationDenied = "AUTHORIZATION_DENIED";
    public const string InstallationRequired = "INSTALLATION_REQUIRED";
    public const string ActivationReceiptInvalid = "ACTIVATION_RECEIPT_INVALID";
    public const string ResourceNotFound = "RESOURCE_NOT_FOUND";
    public const string ResourceConflict = "RESOURCE_CONFLICT";
    public const string IdempotencyConflict = "IDEMPOTENCY_CONFLICT";
    public const string RateLimited = "RATE_LIMITED";
    public const string UpdateNotAvailable = "UPDATE_NOT_AVAILABLE";
    public const string AttachmentRejected = "ATTACHMENT_REJECTED";
    /// <summary>
    /// This is the exception to the naming pattern: the value adds TEMPORARILY. Code that matches
    /// on the string itself must use the full text, not a form built from the member name.
    /// </summary>
    public const string ServiceUnavailable = "SERVICE_TEMPORARILY_UNAVAILABLE";
    public const string InstallationIncomplete = "INSTALLATION_INCOMPLETE";
    public const string CapabilityDisabled = "CAPABILITY_DISABLED";
    public const string ClientTargetUnsupported = "CLIENT_TARGET_UNSUPPORTED";
    public const string ApkPackageInvalid = "APK_PACKAGE_INVALID";
    public const string ApkValidatorUnavailable = "APK_VALIDATOR_UNAVAILABLE";
}
