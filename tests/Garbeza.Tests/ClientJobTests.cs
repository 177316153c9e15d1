/*
 * Tests GarbezaClient end to end against a local server host. xUnit builds this class once per
 * test, so each test gets its own host and cache, and Dispose tears them down afterwards. Clients
 * made from one host share its cache. A test can answer requests itself through Intercept;
 * returning null lets the request go on to the server. IsPrimary and Unavailable are used to fail
 * only the primary API while the mirror and package routes stay up. Tests that need other server
 * settings build their own host with configuration overrides.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garbeza.Core;
using Garbeza.Sdk;

namespace Garbeza.Tests;

public sealed class ClientJobTests : IDisposable
{
    /// <summary>
    /// A new host for every test, because xUnit constructs the class again for each test.
    /// </summary>
    private readonly StandIn _standIn = new();

    public void Dispose() => _standIn.Dispose();

    /// <summary>
    /// Primary API paths begin with /v1/. Mirror paths (/fallback/...) and package paths
    /// (/packages/...) do not, so an intercept built on this check fails only the primary.
    /// </summary>
    private static bool IsPrimary(HttpRequestMessage request) => request.RequestUri!.AbsolutePath.StartsWith("/v1/", StringComparison.Ordinal);

    private static HttpResponseMessage Respond(HttpStatusCode status, string body, string mediaType) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, mediaType) };

    /// <summary>
    /// A source that is down in one of the ways the client treats as unavailable.
    /// </summary>
    private static Task<HttpResponseMessage?> Unavailable(string how) => how switch
    {
        "503" => Task.FromResult<HttpResponseMessage?>(Respond(HttpStatusCode.ServiceUnavailable,
            $$"""{"error":{"code":"{{ErrorCodes.ServiceUnavailable}}","message":"down"},"requestId":"r"}""", "application/json")),
        "html" => Task.FromResult<HttpResponseMessage?>(Respond(HttpStatusCode.NotFound, "<html>portal</html>", "text/html")),
        _ => throw new HttpRequestException("connection refused")
    };

    [Fact]
    public async Task Activation_caches_the_receipt_and_one_from_an_uncertified_key_throws_leaving_it()
    {
        var installationId = Guid.NewGuid();
        var response = await _standIn.Client().ActivateAsync(installationId, new FixedFingerprint(), _standIn.Runtime);
        var cached = await _standIn.Client().GetCachedActivationAsync();
        Assert.Equal(installationId, response.InstallationId);
        Assert.Equal(response.Receipt.Signature, cached!.Receipt.Signature);

        using var otherRoot = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A client that trusts a different root key. The certificate returned by activation does
        // not chain to that root, so the client throws instead of storing the response.
        var distrusting = _standIn.Client(Base64Url.Encode(otherRoot.ExportSubjectPublicKeyInfo()));
        await Assert.ThrowsAsync<CryptographicException>(() =>
            distrusting.ActivateAsync(Guid.NewGuid(), new FixedFingerprint(), _standIn.Runtime));
        // Both clients share the host's cache. The activation stored by the first call is still
        // there, which shows the failed activation did not overwrite it.
        Assert.Equal(installationId, (await distrusting.GetCachedActivationAsync())!.InstallationId);
    }

    [Fact]
    public async Task Primary_sync_allows_and_offers_the_newer_release_for_the_target()
    {
        var client = await _standIn.ActivatedClient();

        var result = await client.SyncWithSourceAsync(_standIn.Runtime);

        Assert.Equal(ControlSnapshotSource.Primary, result.Source);
        Assert.Equal("allow", result.Snapshot.Decision);
        // The client reports 1.0.0, so the newest release above it for this target is 1.1.0.
        Assert.Equal("1.1.0", result.Snapshot.Release!.Version);
        Assert.Equal(2, result.Snapshot.Announcements.Count);
    }

    [Fact]
    public async Task Primary_sync_denies_a_banned_device_with_its_ban_expiry_and_a_mirror_keeps_the_deny()
    {
        var banExpiry = DateTimeOffset.UtcNow.AddDays(3);
        // The configuration keys bind to BannedDevices[0]. The ban names the fixed fingerprint's
        // device id and expires three days from now, so it is still active.
        using var standIn = new StandIn(("BannedDevices:0:DeviceId", FixedFingerprint.DeviceId), ("BannedDevices:0:ExpiresAt", banExpiry.ToString("O")));
        var client = await standIn.ActivatedClient();

        var primary = await client.SyncWithSourceAsync(standIn.Runtime);
        // The server's BuildSnapshot finds the unexpired ban and returns "deny" with that expiry.
        Assert.Equal(("deny", banExpiry), (primary.Snapshot.Decision, primary.Snapshot.BanExpiresAt));

        // The mirror is known only from the primary snapshot's fallback sources; its own bundle,
        // which knows no device, says "allow", and the cached primary deny is the floor.
        standIn.Intercept = request => IsPrimary(request) ? Unavailable("503") : Task.FromResult<HttpResponseMessage?>(null);
        var mirrored = await client.SyncWithSourceAsync(standIn.Runtime);
        Assert.Equal(ControlSnapshotSource.GitHubFallback, mirrored.Source);
        Assert.Equal(("deny", banExpiry), (mirrored.Snapshot.Decision, mirrored.Snapshot.BanExpiresAt));
    }

    [Theory]
    [InlineData("503")]
    [InlineData("throw")]
    [InlineData("html")]
    public async Task Mirror_sync_without_a_cached_primary_snapshot_is_restricted(string primaryFailure)
    {
        // The mirror address is configured on the client here, because no primary snapshot is
        // cached to learn it from.
        var client = await _standIn.ActivatedClient(new Uri(StandIn.Mirror));
        _standIn.Intercept = request => IsPrimary(request) ? Unavailable(primaryFailure) : Task.FromResult<HttpResponseMessage?>(null);

        var result = await client.SyncWithSourceAsync(_standIn.Runtime);

        Assert.Equal(ControlSnapshotSource.GitHubFallback, result.Source);
        // With no cached primary snapshot to compare against, a mirror "allow" is reduced to
        // "restricted".
        Assert.Equal(("restricted", "github_fallback_without_recent_primary_policy"), (result.Snapshot.Decision, result.Snapshot.Reason));
        // The verified snapshot that is kept is the mirror's own, recognised by its "fallback:"
        // nonce.
        Assert.StartsWith("fallback:", (await client.GetLatestVerifiedSourceSnapshotAsync())!.Envelope.Nonce);
    }

    [Fact]
    public async Task Mirror_deny_without_a_cached_primary_snapshot_stays_deny_with_its_ban_expiry()
    {
        var client = await _standIn.ActivatedClient(new Uri(StandIn.Mirror));
        var (application, environment) = (_standIn.Settings["ApplicationId"]!, _standIn.Settings["EnvironmentId"]!);
        var (now, banExpiry) = (DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(3));
        using var root = ECDsa.Create();
        root.ImportFromPem(_standIn.Settings["RootSigningKeyPem"]);
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The nonce has to match the fallback nonce for the stable, linux, x64 target, or the
        // client rejects the bundle. The signing key is certified by the host's own root, so the
        // signature chain verifies.
        var snapshot = SignedEnvelope.Create("client-sync", $"fallback:{application}:{environment}:stable:linux:x64", now, now.AddHours(1), "mirror",
            new ControlSnapshot("deny", "environment_closed", banExpiry, false, 86400, "restricted", 900, null, []), key);
        var bundle = new GitHubFallbackBundle(application, environment, "stable", "linux", "x64", snapshot,
            OperationalKeyCertificate.Create("mirror", key, ["client-sync"], now.AddMinutes(-5), now.AddDays(1), root));
        // Primary requests throw, and every other request gets this hand-made deny bundle.
        _standIn.Intercept = request => IsPrimary(request)
            ? Unavailable("throw")
            : Task.FromResult<HttpResponseMessage?>(Respond(HttpStatusCode.OK, JsonSerializer.Serialize(bundle, JsonDefaults.Options), "application/json"));

        var result = await client.SyncWithSourceAsync(_standIn.Runtime);

        Assert.Equal(ControlSnapshotSource.GitHubFallback, result.Source);
        // A deny from the mirror is kept as it is, with its ban expiry, instead of being reduced
        // to "restricted".
        Assert.Equal(("deny", banExpiry), (result.Snapshot.Decision, result.Snapshot.BanExpiresAt));
    }

    [Fact]
    public async Task Primary_api_error_propagates_without_trying_a_mirror()
    {
        await _standIn.ActivatedClient();
        // The server's group filter answers an unknown environment id with a structured 404.
        var wrongEnvironment = _standIn.Client(environmentId: Guid.NewGuid().ToString(), mirror: new Uri(StandIn.Mirror));

        var error = await Assert.ThrowsAsync<GarbezaApiException>(() => wrongEnvironment.SyncWithSourceAsync(_standIn.Runtime));

        Assert.Equal(ErrorCodes.EnvironmentUnknown, error.Code);
        // A structured API error is treated as an answer, not an outage, so no mirror is tried and
        // no snapshot is stored.
        Assert.Null(await wrongEnvironment.GetLatestVerifiedSourceSnapshotAsync());
    }

    [Fact]
    public async Task Offline_sync_within_grace_returns_the_cached_snapshot()
    {
        var client = await _standIn.ActivatedClient();
        // The first sync stores a verified snapshot; after that, every request throws.
        await client.SyncWithSourceAsync(_standIn.Runtime);
        _standIn.Intercept = _ => Unavailable("throw");

        var result = await client.SyncWithSourceAsync(_standIn.Runtime);

        Assert.Equal(ControlSnapshotSource.CachedOffline, result.Source);
        // Within the grace period, the cached snapshot is returned unchanged, including its
        // offered release.
        Assert.Equal(("allow", "1.1.0"), (result.Snapshot.Decision, result.Snapshot.Release!.Version));
    }

    [Fact]
    public async Task Offline_sync_past_grace_takes_the_expiry_behaviour_and_drops_release_and_announcements()
    {
        // The snapshot lives 1 s, the grace is 0, and the expiry behaviour is Deny.
        using var standIn = new StandIn(("SnapshotLifetimeSeconds", "1"), ("OfflineGraceSeconds", "0"), ("OfflineExpiryBehavior", "Deny"));
        var client = await standIn.ActivatedClient();
        await client.SyncWithSourceAsync(standIn.Runtime);
        standIn.Intercept = _ => Unavailable("503");
        // After 1.5 s the 1 s snapshot has expired, and with a grace of 0 the grace period is
        // already over.
        await Task.Delay(TimeSpan.FromSeconds(1.5));

        var result = await client.SyncWithSourceAsync(standIn.Runtime);

        Assert.Equal(ControlSnapshotSource.CachedOffline, result.Source);
        Assert.Equal(("deny", "offline_grace_expired"), (result.Snapshot.Decision, result.Snapshot.Reason));
        Assert.Null(result.Snapshot.Release);
        Assert.Empty(result.Snapshot.Announcements);
    }

    [Fact]
    public async Task Offline_sync_throws_with_nothing_cached_and_on_a_tampered_cache_entry()
    {
        var client = await _standIn.ActivatedClient();
        _standIn.Intercept = _ => Unavailable("throw");
        // Offline with nothing cached, the client has no snapshot to fall back on and throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.SyncWithSourceAsync(_standIn.Runtime));

        _standIn.Intercept = null;
        await client.SyncWithSourceAsync(_standIn.Runtime);
        // Changes the stored decision without re-signing it. The cached entry then fails signature
        // verification when it is read offline.
        _standIn.Cache.Values["control-snapshot"] = _standIn.Cache.Values["control-snapshot"]
            .Replace("\"decision\":\"allow\"", "\"decision\":\"deny\"", StringComparison.Ordinal);
        _standIn.Intercept = _ => Unavailable("throw");
        await Assert.ThrowsAsync<CryptographicException>(() => client.SyncWithSourceAsync(_standIn.Runtime));
    }

    [Fact]
    public async Task Heartbeat_needs_activation_and_then_answers()
    {
        // A fresh client on a fresh host has no activation in its cache.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _standIn.Client().HeartbeatAsync(_standIn.Runtime));

        var heartbeat = await (await _standIn.ActivatedClient()).HeartbeatAsync(_standIn.Runtime);

        // 300 is the server's default NextHeartbeatSeconds.
        Assert.Equal(300, heartbeat.NextHeartbeatSeconds);
    }

    [Fact]
    public async Task Release_history_lists_the_client_target_newest_first()
    {
        var client = _standIn.Client();

        var history = await client.GetReleaseHistoryAsync(_standIn.Runtime);

        // Both releases for this target, ordered by Version descending.
        Assert.Equal(["1.1.0", "1.0.0"], history.Select(item => item.Version));
        // No configured release matches the windows target, so the list is empty.
        Assert.Empty(await client.GetReleaseHistoryAsync(_standIn.Runtime with { OperatingSystem = "windows" }));
    }

    [Fact]
    public async Task Connectivity_challenge_payload_carries_the_request_nonce()
    {
        string? sentNonce = null;
        // Records the nonce from the request body and returns null, so the request still reaches
        // the server.
        _standIn.Intercept = async request =>
        {
            sentNonce = JsonNode.Parse(await request.Content!.ReadAsStringAsync())!["nonce"]!.GetValue<string>();
            return null;
        };

        var payload = await _standIn.Client().ChallengeConnectivityAsync();

        // The server copies the request nonce into the signed payload it returns.
        Assert.Equal(sentNonce, payload.RequestNonce);
        Assert.Equal(Guid.Parse(_standIn.Settings["ApplicationId"]!), payload.ApplicationId);
    }

    [Fact]
    public async Task Feedback_is_submitted_with_an_attachment_and_read_back_and_a_wrong_token_is_denied()
    {
        var client = await _standIn.ActivatedClient();
        var activation = (await client.GetCachedActivationAsync())!;
        var submitted = await client.SubmitFeedbackAsync(new SubmitFeedbackRequest
        {
            InstallationId = activation.InstallationId,
            Receipt = activation.Receipt,
            Message = "It crashed."
        });
        // "stack trace" is 11 characters and 11 bytes in UTF-8, which gives the size checked
        // below.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "log.txt");
        await File.WriteAllTextAsync(path, "stack trace");

        var attachment = await client.UploadFeedbackAttachmentAsync(submitted.FeedbackId, submitted.UploadToken, path, "text/plain");
        var thread = Assert.Single(await client.GetFeedbackHistoryAsync());

        Assert.Equal(("log.txt", 11L), (attachment.FileName, attachment.Size));
        Assert.Equal((submitted.FeedbackId, "It crashed.", FeedbackStatus.Open), (thread.Id, thread.Message, thread.Status));
        // The server compares the X-Garbeza-Feedback-Token header with the stored token and
        // answers 403 on a mismatch.
        var denied = await Assert.ThrowsAsync<GarbezaApiException>(() =>
            client.UploadFeedbackAttachmentAsync(submitted.FeedbackId, "wrong-token", path, "text/plain"));
        Assert.Equal((403, ErrorCodes.AuthorizationDenied), (denied.StatusCode, denied.Code));
    }

    [Fact]
    public async Task Download_verifies_the_package_and_the_last_progress_report_reaches_its_size()
    {
        var client = await _standIn.ActivatedClient();
        // SyncAsync returns the snapshot itself, not the source wrapper.
        var release = (await client.SyncAsync(_standIn.Runtime)).Release!;
        var reports = new List<PackageDownloadProgress>();
        using var destination = new MemoryStream();

        await client.DownloadAndVerifyAsync(release, destination, new ListProgress(reports));

        // The last progress report must count every byte of the package.
        Assert.Equal(release.PackageSize, reports[^1].BytesReceived);
        Assert.Equal(release.Sha256, Convert.ToHexString(SHA256.HashData(destination.ToArray())).ToLowerInvariant());
    }

    [Theory]
    [InlineData("missing")]
    [InlineData("wrong")]
    [InlineData("reset")]
    public async Task Download_moves_on_from_a_missing_wrong_or_reset_first_source_and_keeps_only_the_good_bytes(string firstFailure)
    {
        var client = await _standIn.ActivatedClient();
        var release = (await client.SyncAsync(_standIn.Runtime)).Release!;
        var older = (await client.GetReleaseHistoryAsync(_standIn.Runtime)).Single(item => item.Version == "1.0.0");
        // "wrong" serves the older release's package, so its hash does not match. "reset" is
        // answered below with a body that throws on read. Any other value asks for an id the
        // server does not know, which gives a 404.
        var firstSource = firstFailure switch
        {
            "wrong" => $"packages/{older.Id}",
            "reset" => "packages/reset",
            _ => $"packages/{Guid.NewGuid()}"
        };
        // Only /packages/reset is answered here; every other path goes on to the server.
        _standIn.Intercept = request => Task.FromResult(request.RequestUri!.AbsolutePath == "/packages/reset"
            ? new HttpResponseMessage { Content = new StreamContent(new ResetBody()) }
            : null);
        using var destination = new MemoryStream();

        // The bad source comes first and the real one becomes the fallback.
        await client.DownloadAndVerifyAsync(release with { DownloadUrl = firstSource, FallbackDownloadUrl = release.DownloadUrl }, destination);

        // The destination holds exactly the good package, so bytes from the failed first attempt
        // were not kept.
        Assert.Equal(release.Sha256, Convert.ToHexString(SHA256.HashData(destination.ToArray())).ToLowerInvariant());
        // With only the bad source to try, every case ends in an IOException.
        await Assert.ThrowsAsync<IOException>(() =>
            client.DownloadAndVerifyAsync(release with { DownloadUrl = firstSource }, new MemoryStream()));
    }

    [Fact]
    public async Task Api_errors_are_structured_or_marked_unstructured()
    {
        var wrongEnvironment = _standIn.Client(environmentId: Guid.NewGuid().ToString());
        var structured = await Assert.ThrowsAsync<GarbezaApiException>(() => wrongEnvironment.GetReleaseHistoryAsync(_standIn.Runtime));
        Assert.Equal((404, ErrorCodes.EnvironmentUnknown, false), (structured.StatusCode, structured.Code, structured.IsUnstructuredResponse));
        // The request id comes back through the server, which copies the X-Request-ID header into
        // its error body, and it parses as a Guid.
        Assert.True(Guid.TryParse(structured.RequestId, out _));

        // A non-JSON 502 gives an error marked unstructured with the code INTERNAL_ERROR.
        _standIn.Intercept = _ => Task.FromResult<HttpResponseMessage?>(Respond(HttpStatusCode.BadGateway, "<html>bad gateway</html>", "text/html"));
        var unstructured = await Assert.ThrowsAsync<GarbezaApiException>(() => _standIn.Client().GetReleaseHistoryAsync(_standIn.Runtime));
        Assert.Equal((502, "INTERNAL_ERROR", true), (unstructured.StatusCode, unstructured.Code, unstructured.IsUnstructuredResponse));
    }

    /// <summary>
    /// A response body whose connection is reset on the first read.
    /// </summary>
    private sealed class ResetBody : MemoryStream
    {
        public override int Read(byte[] buffer, int offset, int count) => throw new IOException("Connection reset by peer.");
    }

    private sealed class ListProgress(List<PackageDownloadProgress> reports) : IProgress<PackageDownloadProgress>
    {
        /// <summary>
        /// Reports are stored synchronously and in order, so reports[^1] is the last one.
        /// </summary>
        public void Report(PackageDownloadProgress value) => reports.Add(value);
    }
}
