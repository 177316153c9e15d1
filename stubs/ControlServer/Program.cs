// A plain stand-in for the Garbeza control server and its static fallback mirror, written from the
// client's calls so that every GarbezaClient call runs for real here. It is not the real server:
// all state is in memory, its settings are in appsettings.json, and its root key is made for local
// runs of this stand-in only. It signs with Garbeza.Core's own SignedEnvelope and certificate code.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Garbeza.Core;

// Serves the client API under /v1/client/{apiId}/{environmentId}, a package download route and a
// fallback mirror route, using in-memory state and the ControlServer settings section. A group
// filter checks the protocol header and both ids before any client route runs. Activation records
// the installation's device id and returns a receipt; sync, heartbeat, feedback and feedback
// history reject a request unless that receipt was signed by this run's key for the same
// installation. Sync and the mirror both build their snapshot with BuildSnapshot and sign it with
// an operational key created at startup and certified by the root key from settings. Because that
// key changes on every start, receipts from an earlier run are refused.
var builder = WebApplication.CreateBuilder(args);
// Requests carry enums as camelCase strings, as JsonDefaults writes them.
builder.Services.ConfigureHttpJsonOptions(options =>
    options.SerializerOptions.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase)));
var app = builder.Build();
// Read after Build so that settings a test host adds are seen.
var settings = app.Configuration.GetSection("ControlServer").Get<ControlServerSettings>()
    ?? throw new InvalidOperationException("The ControlServer settings are missing.");

using var rootKey = ECDsa.Create();
rootKey.ImportFromPem(settings.RootSigningKeyPem);
// One operational key a run, certified by the root for every purpose this server signs.
using var signingKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var keyId = $"stand-in-{Guid.NewGuid():N}";
var certificate = OperationalKeyCertificate.Create(
    keyId,
    signingKey,
    ["client-activation", "client-sync", "connectivity-challenge"],
    DateTimeOffset.UtcNow.AddMinutes(-5),
    DateTimeOffset.UtcNow.AddDays(365),
    rootKey);

var installations = new ConcurrentDictionary<Guid, string>();
var feedback = new ConcurrentDictionary<Guid, FeedbackRecord>();

var client = app.MapGroup("/v1/client/{apiId}/{environmentId}").AddEndpointFilter(async (context, next) =>
{
    var http = context.HttpContext;
    if (http.Request.Headers["X-Garbeza-Protocol"].ToString() != "1")
        return Error(http, 400, ErrorCodes.ProtocolUnsupported, "Send the header X-Garbeza-Protocol: 1.");
    if (!string.Equals(http.GetRouteValue("apiId") as string, settings.ApiId, StringComparison.OrdinalIgnoreCase))
        return Error(http, 404, ErrorCodes.ApplicationUnknown, "The API is not known.");
    if (!string.Equals(http.GetRouteValue("environmentId") as string, settings.EnvironmentId, StringComparison.OrdinalIgnoreCase))
        return Error(http, 404, ErrorCodes.EnvironmentUnknown, "The environment is not known.");
    return await next(context);
});

client.MapPost("/activate", (ActivateClientRequest request) =>
{
    installations[request.InstallationId] = request.DeviceId;
    var receipt = Sign("client-activation", request.InstallationId.ToString("N"),
        new { installationId = request.InstallationId, deviceId = request.DeviceId }, TimeSpan.FromDays(180));
    return Ok(new ActivateClientResponse(request.InstallationId, receipt, certificate));
});

client.MapPost("/sync", (HttpContext http, ClientSyncRequest request) =>
    CheckReceipt(http, request.InstallationId, request.Receipt)
    ?? Ok(new ClientSyncResponse(
        Sign("client-sync", request.Nonce,
            BuildSnapshot(installations[request.InstallationId], request.ClientVersion, request.Channel,
                request.OperatingSystem, request.Architecture),
            TimeSpan.FromSeconds(settings.SnapshotLifetimeSeconds)),
        certificate)));

client.MapPost("/heartbeat", (HttpContext http, ClientHeartbeatRequest request) =>
    CheckReceipt(http, request.InstallationId, request.Receipt)
    ?? Ok(new ClientHeartbeatResponse(DateTimeOffset.UtcNow, settings.NextHeartbeatSeconds)));

client.MapGet("/releases/history", (string channel, string operatingSystem, string architecture) =>
    Ok(settings.Releases
        .Where(release => release.IsFor(channel, operatingSystem, architecture))
        .OrderByDescending(release => Version.Parse(release.Version))
        .Select(release => new ReleaseHistoryItem(release.Id, release.Version, release.ReleaseNotes, release.IsMandatory, release.PublishedAt))
        .ToList()));

client.MapPost("/connectivity/challenge", (HttpContext http, ConnectivityChallengeRequest request) =>
{
    if (string.IsNullOrWhiteSpace(request.Nonce))
        return Error(http, 400, ErrorCodes.RequestInvalid, "A nonce is required.");
    var payload = new ConnectivityChallengePayload(Guid.Parse(settings.ApplicationId), Guid.Parse(settings.EnvironmentId),
        request.Nonce, Base64Url.Encode(RandomNumberGenerator.GetBytes(24)), DateTimeOffset.UtcNow);
    return Ok(new ConnectivityChallengeResponse(
        Sign("connectivity-challenge", request.Nonce, payload, TimeSpan.FromMinutes(5)), certificate));
});

client.MapPost("/feedback", (HttpContext http, SubmitFeedbackRequest request) =>
{
    if (CheckReceipt(http, request.InstallationId, request.Receipt) is { } denied)
        return denied;
    if (string.IsNullOrWhiteSpace(request.Message))
        return Error(http, 400, ErrorCodes.RequestInvalid, "A message is required.");
    var thread = new ClientFeedbackThread(Guid.NewGuid(), request.Message, FeedbackStatus.Open, DateTimeOffset.UtcNow);
    var record = new FeedbackRecord(request.InstallationId, Base64Url.Encode(RandomNumberGenerator.GetBytes(24)), thread, []);
    feedback[thread.Id] = record;
    return Ok(new SubmitFeedbackResponse(thread.Id, record.UploadToken));
});

client.MapPost("/feedback/{feedbackId:guid}/attachments", async (HttpContext http, Guid feedbackId) =>
{
    if (!feedback.TryGetValue(feedbackId, out var record)
        || http.Request.Headers["X-Garbeza-Feedback-Token"].ToString() != record.UploadToken)
        return Error(http, 403, ErrorCodes.AuthorizationDenied, "The upload token does not match this feedback.");
    var file = http.Request.HasFormContentType ? (await http.Request.ReadFormAsync()).Files["file"] : null;
    if (file is null)
        return Error(http, 400, ErrorCodes.AttachmentRejected, "The form part \"file\" is missing.");
    var attachment = new FeedbackAttachmentResponse(Guid.NewGuid(), file.FileName, file.ContentType, file.Length);
    lock (record.Attachments)
    {
        record.Attachments.Add(attachment);
    }
    return Ok(attachment);
});

client.MapPost("/feedback/history", (HttpContext http, ClientFeedbackHistoryRequest request) =>
    CheckReceipt(http, request.InstallationId, request.Receipt)
    ?? Ok(feedback.Values
        .Where(record => record.InstallationId == request.InstallationId)
        .Select(record => record.Thread)
        .OrderBy(thread => thread.CreatedAt)
        .ToList()));

app.MapGet("/packages/{releaseId:guid}", (Guid releaseId) =>
    settings.Releases.FirstOrDefault(release => release.Id == releaseId) is { } release
        ? Results.Bytes(File.ReadAllBytes(PackagePath(release)), "application/octet-stream")
        : Results.NotFound());

// The static mirror: a signed bundle for one target, built as for sync but with no installation.
app.MapGet("/fallback/{application}/{environment}/{channel}/{operatingSystem}/{architecture}/latest.json",
    (string application, string environment, string channel, string operatingSystem, string architecture) =>
{
    if (!string.Equals(application, settings.ApplicationId, StringComparison.OrdinalIgnoreCase)
        || !string.Equals(environment, settings.EnvironmentId, StringComparison.OrdinalIgnoreCase))
        return Results.NotFound();
    // The same nonce that GarbezaClient.BuildFallbackNonce expects for this target.
    var nonce = $"fallback:{settings.ApplicationId}:{settings.EnvironmentId}:{channel}:" +
        $"{operatingSystem.ToLowerInvariant()}:{architecture.ToLowerInvariant()}";
    var snapshot = BuildSnapshot(null, null, channel, operatingSystem, architecture);
    return Results.Json(new GitHubFallbackBundle(settings.ApplicationId, settings.EnvironmentId, channel, operatingSystem, architecture,
        Sign("client-sync", nonce, snapshot, TimeSpan.FromSeconds(settings.SnapshotLifetimeSeconds)), certificate),
        JsonDefaults.Options);
});

app.Run();

SignedEnvelope Sign<T>(string purpose, string nonce, T payload, TimeSpan lifetime)
{
    var now = DateTimeOffset.UtcNow;
    return SignedEnvelope.Create(purpose, nonce, now, now + lifetime, keyId, payload, signingKey);
}

// Null when the receipt is this server's own for that installation.
IResult? CheckReceipt(HttpContext http, Guid installationId, SignedEnvelope receipt)
{
    if (!installations.ContainsKey(installationId))
        return Error(http, 403, ErrorCodes.InstallationRequired, "The installation is not activated.");
    return receipt.KeyId == keyId && receipt.Verify("client-activation", installationId.ToString("N"), DateTimeOffset.UtcNow, signingKey)
        ? null
        : Error(http, 401, ErrorCodes.ActivationReceiptInvalid, "The activation receipt is invalid.");
}

ControlSnapshot BuildSnapshot(string? deviceId, string? clientVersion, string channel, string operatingSystem, string architecture)
{
    var now = DateTimeOffset.UtcNow;
    var ban = settings.BannedDevices.FirstOrDefault(ban =>
        ban.DeviceId == deviceId && (ban.ExpiresAt is null || ban.ExpiresAt > now));
    // The newest release of this target above the client's version; a mirror knows no client, so any.
    var release = settings.Releases
        .Where(release => release.IsFor(channel, operatingSystem, architecture)
            && (clientVersion is null || Version.Parse(release.Version) > Version.Parse(clientVersion)))
        .MaxBy(release => Version.Parse(release.Version));
    return new ControlSnapshot(
        ban is null ? "allow" : "deny",
        ban is null ? "allowed" : "device_banned",
        ban?.ExpiresAt,
        settings.Maintenance,
        settings.OfflineGraceSeconds,
        JsonNamingPolicy.CamelCase.ConvertName(settings.OfflineExpiryBehavior.ToString()),
        settings.NextSyncSeconds,
        release is null ? null : Manifest(release),
        settings.Announcements,
        settings.FallbackSourceGeneration,
        settings.FallbackSources);
}

ReleaseManifest Manifest(ReleaseSettings release)
{
    var package = File.ReadAllBytes(PackagePath(release));
    return new ReleaseManifest(release.Id, release.Version, release.Channel, release.OperatingSystem, release.Architecture,
        Path.GetExtension(release.PackageFile).TrimStart('.'), release.MinimumUpgradableVersion, package.LongLength,
        Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant(), release.IsMandatory, release.ReleaseNotes,
        release.PublishedAt, $"packages/{release.Id}");
}

string PackagePath(ReleaseSettings release) => Path.Combine(app.Environment.ContentRootPath, release.PackageFile);

static IResult Ok<T>(T data) => Results.Json(new ApiResponse<T>(data), JsonDefaults.Options);

static IResult Error(HttpContext http, int statusCode, string code, string message) =>
    Results.Json(new ApiErrorResponse(new ApiError(code, message), http.Request.Headers["X-Request-ID"].FirstOrDefault()),
        JsonDefaults.Options, statusCode: statusCode);

sealed class ControlServerSettings
{
    public string ApiId { get; set; } = string.Empty;
    public string ApplicationId { get; set; } = string.Empty;
    public string EnvironmentId { get; set; } = string.Empty;
    public string RootSigningKeyPem { get; set; } = string.Empty;
    public int SnapshotLifetimeSeconds { get; set; } = 3600;
    public int NextSyncSeconds { get; set; } = 900;
    public int NextHeartbeatSeconds { get; set; } = 300;
    public int OfflineGraceSeconds { get; set; } = 86400;
    public OfflineExpiryBehavior OfflineExpiryBehavior { get; set; } = OfflineExpiryBehavior.Restricted;
    public bool Maintenance { get; set; }
    public BannedDevice[] BannedDevices { get; set; } = [];
    public AnnouncementView[] Announcements { get; set; } = [];
    public ReleaseSettings[] Releases { get; set; } = [];
    public long FallbackSourceGeneration { get; set; }
    public FallbackSource[] FallbackSources { get; set; } = [];
}

sealed class BannedDevice
{
    public string DeviceId { get; set; } = string.Empty;
    public DateTimeOffset? ExpiresAt { get; set; }
}

sealed class ReleaseSettings
{
    public Guid Id { get; set; }
    public string Version { get; set; } = string.Empty;
    public string Channel { get; set; } = "stable";
    public string OperatingSystem { get; set; } = string.Empty;
    public string Architecture { get; set; } = string.Empty;
    public string MinimumUpgradableVersion { get; set; } = "0.0.0";
    public string ReleaseNotes { get; set; } = string.Empty;
    public bool IsMandatory { get; set; }
    public DateTimeOffset PublishedAt { get; set; }
    /// <summary>
    /// Relative to the server's folder.
    /// </summary>
    public string PackageFile { get; set; } = string.Empty;

    public bool IsFor(string channel, string operatingSystem, string architecture) =>
        string.Equals(Channel, channel, StringComparison.OrdinalIgnoreCase)
        && string.Equals(OperatingSystem, operatingSystem, StringComparison.OrdinalIgnoreCase)
        && string.Equals(Architecture, architecture, StringComparison.OrdinalIgnoreCase);
}

sealed record FeedbackRecord(Guid InstallationId, string UploadToken, ClientFeedbackThread Thread, List<FeedbackAttachmentResponse> Attachments);
