/*
 * Wraps an HttpClient to talk to a licensing and update control API. Activation yields a signed
 * receipt that is cached and then sent with the sync, heartbeat and feedback-history calls.
 * SyncWithSourceAsync gets a signed control snapshot from the primary server, then from mirrors,
 * then from the cache. The mirror list is itself learned from verified snapshots and kept in the
 * cache. Mirror snapshots are merged with the cached primary snapshot so that they can only
 * tighten its decision, and package downloads are accepted only when their size and SHA-256 match
 * the release manifest.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Garbeza.Core;

namespace Garbeza.Sdk;

public sealed partial class GarbezaClient
{
    /// <summary>
    /// These are the cache keys for the activation response, the last verified primary snapshot,
    /// the last verified mirror snapshot and the learned mirror list. Renaming one leaves the
    /// entries already stored under the old name unread.
    /// </summary>
    private const string ActivationCacheKey = "activation";
    private const string SnapshotCacheKey = "control-snapshot";
    private const string VerifiedSourceSnapshotCacheKey = "verified-source-snapshot";
    private const string FallbackSourcesCacheKey = "fallback-sources";
    /// <summary>
    /// The constructor mutates this injected client, so its base address, timeout and default
    /// header also apply to any other code holding the same instance.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly GarbezaClientOptions _options;
    private readonly IGarbezaCache _cache;
    /// <summary>
    /// This verifier is built once from the configured root public key and clock skew. It checks
    /// the activation receipt, the primary and mirror snapshots and the connectivity challenge.
    /// </summary>
    private readonly SignedControlVerifier _verifier;

    public GarbezaClient(HttpClient httpClient, GarbezaClientOptions options, IGarbezaCache cache)
    {
        _httpClient = httpClient;
        // HttpClient throws when these properties are set after it has sent a request, so a client
        // that is already in use cannot be passed in. Relative paths from ClientOperationPath
        // resolve against this base address.
        _httpClient.BaseAddress = options.BaseAddress;
        _httpClient.Timeout = options.RequestTimeout;
        _httpClient.DefaultRequestHeaders.TryAddWithoutValidation(
            "X-Garbeza-Protocol",
            "1");
        _options = options;
        _cache = cache;
        _verifier = new(options.RootPublicKey, options.ClockSkew);
    }

    public async Task<ActivateClientResponse> ActivateAsync(
        Guid installationId,
        IFingerprintProvider fingerprintProvider,
        ClientRuntime runtime,
        CancellationToken cancellationToken = default)
    {
        var fingerprint = await fingerprintProvider.CollectAsync(cancellationToken);
        // Each evidence value is copied with ToList into a new dictionary with ordinal keys, so
        // the request does not hold the provider's own collections.
        var request = new ActivateClientRequest
        {
            InstallationId = installationId,
            FingerprintKind = fingerprint.Kind,
            FingerprintVersion = fingerprint.Version,
            DeviceId = fingerprint.DeviceId,
            Evidence = fingerprint.Evidence.ToDictionary(
                pair => pair.Key,
                pair => pair.Value.ToList(),
                StringComparer.Ordinal),
            ClientVersion = runtime.Version,
            OperatingSystem = runtime.OperatingSystem,
            Architecture = runtime.Architecture,
            AcceptedTermsVersion = runtime.TermsVersion,
            AcceptedPrivacyVersion = runtime.PrivacyVersion
        };

        var response = await SendAsync<ActivateClientRequest, ActivateClientResponse>(
            HttpMethod.Post,
            ClientOperationPath("activate"),
            request,
            cancellationToken);
        // The receipt is checked for the purpose "client-activation" and bound to the installation
        // id in its 32-digit, hyphen-free "N" form. The response is cached only if this call
        // returns normally.
        _verifier.Verify(response.Receipt, response.Certificate,
            "client-activation", installationId.ToString("N"), DateTimeOffset.UtcNow);
        // The sync, heartbeat and feedback-history calls read this cached entry for the
        // installation id and receipt.
        await _cache.WriteAsync(ActivationCacheKey, response, cancellationToken);
        return response;
    }

    public Task<ActivateClientResponse?> GetCachedActivationAsync(
        CancellationToken cancellationToken = default)
    {
        // Returns whatever ActivateAsync last stored, without checking its signature again.
        return _cache.ReadAsync<ActivateClientResponse>(ActivationCacheKey, cancellationToken);
    }

    public Task<CachedControlSnapshot?> GetLatestVerifiedSourceSnapshotAsync(
        CancellationToken cancellationToken = default)
    {
        // Returns the last snapshot written by GetGitHubFallbackSnapshotAsync, still in signed
        // envelope form, not the primary snapshot.
        return _cache.ReadAsync<CachedControlSnapshot>(VerifiedSourceSnapshotCacheKey, cancellationToken);
    }

    public async Task<ControlSnapshot> SyncAsync(
        ClientRuntime runtime,
        CancellationToken cancellationToken = default)
    {
        // Drops the source tag, so callers cannot tell a mirror or offline result from a primary
        // one.
        return (await SyncWithSourceAsync(runtime, cancellationToken)).Snapshot;
    }

    /// <summary>
    /// The primary server first; only when it is unavailable, each fallback mirror in order; when
    /// no mirror answers, the cached snapshot. Every other failure propagates.
    /// </summary>
    public async Task<ControlSyncResult> SyncWithSourceAsync(
        ClientRuntime runtime,
        CancellationToken cancellationToken = default)
    {
        // Activation is a precondition, because the cached receipt authenticates the sync request.
        var activation = await _cache.ReadAsync<ActivateClientResponse>(ActivationCacheKey, cancellationToken)
            ?? throw new InvalidOperationException("The client must be activated first.");
        // A fresh nonce ties the signed snapshot to this one request, as in ChallengeConnectivityAsync.
        var nonce = Base64Url.Encode(RandomNumberGenerator.GetBytes(24));
        // A primary success caches the snapshot, refreshes the mirror list and returns. Only
        // exceptions that IsSourceUnavailable accepts, and never after cancellation, fall through
        // to the mirrors. Signature and target failures propagate to the caller.
        try
        {
            var response = await SendAsync<ClientSyncRequest, ClientSyncResponse>(
                HttpMethod.Post,
                ClientOperationPath("sync"),
                new()
                {
                    InstallationId = activation.InstallationId,
                    ClientVersion = runtime.Version,
                    OperatingSystem = runtime.OperatingSystem,
                    Architecture = runtime.Architecture,
                    Channel = _options.Channel,
                    Receipt = activation.Receipt,
                    Nonce = nonce
                },
                cancellationToken);
            // Verification uses the per-request nonce, so a snapshot signed for another request
            // does not pass.
            var snapshot = _verifier.Verify(response.Snapshot, response.Certificate,
                "client-sync", nonce, DateTimeOffset.UtcNow);
            // A signed release aimed at another channel, OS or architecture throws here, before
            // anything is cached.
            ValidateSnapshotTarget(snapshot, runtime);
            // The signed envelope and certificate are stored rather than the parsed snapshot, so
            // ReadValidCachedSnapshotAsync can verify them again on every read.
            await _cache.WriteAsync(
                SnapshotCacheKey,
                new CachedControlSnapshot(response.Snapshot, response.Certificate, DateTimeOffset.UtcNow),
                cancellationToken);
            await UpdateFallbackSourcesAsync(snapshot, cancellationToken);
            return new(snapshot, ControlSnapshotSource.Primary);
        }
        catch (Exception exception) when (IsSourceUnavailable(exception) && !cancellationToken.IsCancellationRequested)
        {
        }

        // Mirrors are tried in the order ResolveFallbackSourcesAsync returns, and the first one
        // that succeeds wins. Any failure that IsFallbackFailure accepts, including a bad
        // signature or a target mismatch, moves on to the next mirror.
        foreach (var fallbackBaseAddress in await ResolveFallbackSourcesAsync(cancellationToken))
        {
            try
            {
                return new(
                    await GetGitHubFallbackSnapshotAsync(runtime, fallbackBaseAddress, cancellationToken),
                    ControlSnapshotSource.GitHubFallback);
            }
            catch (Exception exception) when (IsFallbackFailure(exception) && !cancellationToken.IsCancellationRequested)
            {
            }
        }
        // This is reached only when no mirror succeeded. It throws InvalidOperationException when
        // no primary snapshot is cached.
        return new(await GetOfflineSnapshotAsync(runtime, cancellationToken), ControlSnapshotSource.CachedOffline);
    }

    /// <summary>
    /// The heartbeat response is returned as parsed, with no signature check and no caching.
    /// </summary>
    public async Task<ClientHeartbeatResponse> HeartbeatAsync(
        ClientRuntime runtime,
        CancellationToken cancellationToken = default)
    {
        var activation = await _cache.ReadAsync<ActivateClientResponse>(ActivationCacheKey, cancellationToken)
            ?? throw new InvalidOperationException("The client must be activated first.");
        return await SendAsync<ClientHeartbeatRequest, ClientHeartbeatResponse>(
            HttpMethod.Post,
            ClientOperationPath("heartbeat"),
            new()
            {
                InstallationId = activation.InstallationId,
                ClientVersion = runtime.Version,
                OperatingSystem = runtime.OperatingSystem,
                Architecture = runtime.Architecture,
                Channel = _options.Channel,
                Receipt = activation.Receipt
            },
            cancellationToken);
    }

    public Task<IReadOnlyList<ReleaseHistoryItem>> GetReleaseHistoryAsync(
        ClientRuntime runtime,
        CancellationToken cancellationToken = default)
    {
        // Each value is escaped, so a channel such as "beta x" is sent as "beta%20x". This call
        // needs no activation.
        var query = $"?channel={Uri.EscapeDataString(_options.Channel)}" +
            $"&operatingSystem={Uri.EscapeDataString(runtime.OperatingSystem)}" +
            $"&architecture={Uri.EscapeDataString(runtime.Architecture)}";
        return SendGetAsync<IReadOnlyList<ReleaseHistoryItem>>(
            ClientOperationPath("releases/history") + query,
            cancellationToken);
    }

    public async Task<ConnectivityChallengePayload> ChallengeConnectivityAsync(
        CancellationToken cancellationToken = default)
    {
        // 24 random bytes give a 32-character base64url nonce, since 24 bytes make exactly four
        // 6-byte groups with no padding.
        var nonce = Base64Url.Encode(RandomNumberGenerator.GetBytes(24));
        var response = await SendAsync<ConnectivityChallengeRequest, ConnectivityChallengeResponse>(
            HttpMethod.Post,
            ClientOperationPath("connectivity/challenge"),
            new() { Nonce = nonce },
            cancellationToken);
        var challenge = _verifier.VerifyPayload<ConnectivityChallengePayload>(
            response.Challenge, response.Certificate, "connectivity-challenge", nonce,
            DateTimeOffset.UtcNow);
        // The nonce is compared again on the decoded payload, so acceptance does not rest only on
        // how VerifyPayload treats it.
        if (!string.Equals(challenge.RequestNonce, nonce, StringComparison.Ordinal))
        {
            throw new CryptographicException(
                "The connectivity response nonce does not match the request.");
        }
        return challenge;
    }

    public async Task<IReadOnlyList<ClientFeedbackThread>> GetFeedbackHistoryAsync(
        CancellationToken cancellationToken = default)
    {
        // Like sync and heartbeat, this needs the cached activation to supply the installation id
        // and receipt.
        var activation = await _cache.ReadAsync<ActivateClientResponse>(ActivationCacheKey, cancellationToken)
            ?? throw new InvalidOperationException("The client must be activated first.");
        return await SendAsync<ClientFeedbackHistoryRequest, IReadOnlyList<ClientFeedbackThread>>(
            HttpMethod.Post,
            ClientOperationPath("feedback/history"),
            new()
            {
                InstallationId = activation.InstallationId,
                Receipt = activation.Receipt
            },
            cancellationToken);
    }

    public Task<SubmitFeedbackResponse> SubmitFeedbackAsync(
        SubmitFeedbackRequest request,
        CancellationToken cancellationToken = default)
    {
        // The caller's request is sent unchanged, and no activation is read here.
        return SendAsync<SubmitFeedbackRequest, SubmitFeedbackResponse>(
            HttpMethod.Post,
            ClientOperationPath("feedback"),
            request,
            cancellationToken);
    }

    public async Task<FeedbackAttachmentResponse> UploadFeedbackAttachmentAsync(
        Guid feedbackId,
        string uploadToken,
        string filePath,
        string contentType,
        CancellationToken cancellationToken = default)
    {
        // Each of these checks throws an ArgumentException before the file is opened. feedbackId
        // is not checked.
        ArgumentException.ThrowIfNullOrWhiteSpace(uploadToken);
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(contentType);
        // An 81920-byte buffer with asynchronous, sequential-scan options streams the file.
        // FileShare.Read still lets other readers open it.
        await using var stream = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            81920,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        // The using declarations dispose in reverse order: the message, then the multipart
        // content, then the file content, then the stream.
        using var fileContent = new StreamContent(stream);
        fileContent.Headers.ContentType = new(contentType);
        using var multipart = new MultipartFormDataContent();
        // Only the file name, without its directory, is sent as the "file" form part.
        multipart.Add(fileContent, "file", Path.GetFileName(filePath));
        // The request is built here rather than in SendAsync because its body is multipart, not
        // JSON, and the upload token travels in a header.
        using var message = new HttpRequestMessage(
            HttpMethod.Post,
            ClientOperationPath($"feedback/{feedbackId}/attachments"))
        {
            Content = multipart
        };
        message.Headers.TryAddWithoutValidation("X-Request-ID", Guid.NewGuid().ToString());
        message.Headers.TryAddWithoutValidation(
            "X-Garbeza-Feedback-Token",
            uploadToken);
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        // Errors are turned into GarbezaApiException in the same way as in SendAsync.
        if (!response.IsSuccessStatusCode)
        {
            throw await CreateApiExceptionAsync(response, cancellationToken);
        }
        var envelope = await response.Content.ReadFromJsonAsync<ApiResponse<FeedbackAttachmentResponse>>(
            JsonDefaults.Options, cancellationToken)
            ?? throw new InvalidDataException("Garbeza returned an empty response.");
        return envelope.Data;
    }

    public async Task DownloadAndVerifyAsync(
        ReleaseManifest release,
        Stream destination,
        IProgress<PackageDownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The candidate list holds the primary URL, the single fallback URL, then the fallback
        // list. Blank entries and exact duplicates are dropped, with the first occurrence kept, so
        // ["a", "", "a", "b"] becomes ["a", "b"].
        var sources = new[] { release.DownloadUrl, release.FallbackDownloadUrl }
            .Concat(release.FallbackDownloadUrls ?? [])
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        Exception? failure = null;
        for (var index = 0; index < sources.Length; index += 1)
        {
            // Before any retry the destination is truncated so that bytes from the failed attempt
            // are not mixed in. A destination that cannot seek therefore gets only one attempt.
            if (index > 0)
            {
                if (!destination.CanSeek)
                {
                    // This exception is thrown outside the try block, so it ends the loop at once,
                    // carrying the previous source's failure as its inner exception.
                    throw new IOException(
                        "The primary download failed and the destination stream cannot be reset for GitHub fallback.",
                        failure);
                }
                destination.Position = 0;
                destination.SetLength(0);
            }

            try
            {
                // Progress reports carry the source index and count so callers can show which
                // mirror is in use.
                await DownloadSingleSourceAndVerifyAsync(
                    sources[index], release, destination, index, sources.Length, progress, cancellationToken);
                return;
            }
            catch (Exception exception) when (
                exception is HttpRequestException
                or TaskCanceledException
                or CryptographicException
                or IOException
                && !cancellationToken.IsCancellationRequested)
            {
                // Only the last failure is kept as the inner exception. Cancellation requested by
                // the caller is not caught and propagates.
                failure = exception;
            }
        }
        throw new IOException("All Garbeza update download sources failed.", failure);
    }

    private async Task DownloadSingleSourceAndVerifyAsync(
        string sourceUri,
        ReleaseManifest release,
        Stream destination,
        int sourceIndex,
        int sourceCount,
        IProgress<PackageDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        // An initial zero-byte report is sent for each source.
        progress?.Report(new(sourceIndex, sourceCount, 0, release.PackageSize));
        // ResponseHeadersRead lets the body be streamed instead of buffered whole in memory.
        using var response = await _httpClient.GetAsync(
            sourceUri,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        // A non-success status throws HttpRequestException, which the caller's filter treats as
        // "try the next source".
        response.EnsureSuccessStatusCode();
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        // Each chunk is hashed from the same buffer that was written, so the digest covers exactly
        // the bytes the destination received.
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[128 * 1024];
        long size = 0;
        var lastProgressReportAt = Stopwatch.GetTimestamp();
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            hasher.AppendData(buffer, 0, read);
            size += read;
            // Progress is reported at most about every 120 ms, plus once when the byte count
            // equals the expected package size.
            if (size == release.PackageSize
                || Stopwatch.GetElapsedTime(lastProgressReportAt)
                    >= TimeSpan.FromMilliseconds(120))
            {
                progress?.Report(new(sourceIndex, sourceCount, size, release.PackageSize));
                lastProgressReportAt = Stopwatch.GetTimestamp();
            }
        }
        // The digest is lowercase hex, and the comparison below ignores case anyway.
        var digest = Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant();
        // On a mismatch the destination still holds the unverified bytes. They are removed only if
        // another source is tried.
        if (size != release.PackageSize
            || !string.Equals(digest, release.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            // Every source is a convenience mirror; the signed manifest remains
            // the sole trust anchor. Never trust the Content-Length alone.
            throw new CryptographicException("The update package size or SHA-256 does not match its manifest.");
        }
    }

    private async Task<ControlSnapshot> GetGitHubFallbackSnapshotAsync(
        ClientRuntime runtime,
        Uri fallbackBaseAddress,
        CancellationToken cancellationToken)
    {
        // With application "MyApp", environment "Prod", channel "stable", OS "Windows" and
        // architecture "x64", the path is "fallback/myapp/prod/stable/windows/x64/latest.json".
        var path = string.Join('/',
            "fallback",
            EscapePathSegment(_options.ApplicationId),
            EscapePathSegment(_options.EnvironmentId),
            EscapePathSegment(_options.Channel),
            EscapePathSegment(runtime.OperatingSystem),
            EscapePathSegment(runtime.Architecture),
            "latest.json");
        // The base's last path segment is kept only when the base ends in "/".
        // TryCreateSafeFallbackUri guarantees that for cached sources.
        var uri = new Uri(fallbackBaseAddress, path);
        var bundle = await _httpClient.GetFromJsonAsync<GitHubFallbackBundle>(
            uri, JsonDefaults.Options, cancellationToken)
            ?? throw new InvalidDataException("GitHub returned an empty fallback bundle.");
        // Application, environment and channel must match exactly, while OS and architecture
        // ignore case. This mirrors the lowercasing in the path and the nonce.
        if (!string.Equals(bundle.Application, _options.ApplicationId, StringComparison.Ordinal)
            || !string.Equals(bundle.Environment, _options.EnvironmentId, StringComparison.Ordinal)
            || !string.Equals(bundle.Channel, _options.Channel, StringComparison.Ordinal)
            || !string.Equals(bundle.OperatingSystem, runtime.OperatingSystem,
                StringComparison.OrdinalIgnoreCase)
            || !string.Equals(bundle.Architecture, runtime.Architecture,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new CryptographicException("The GitHub fallback target does not match this client.");
        }
        // Continuing the path example, the expected nonce is
        // "fallback:MyApp:Prod:stable:windows:x64". It is fixed per target rather than per
        // request, which lets one static file serve every matching client.
        var expectedNonce = BuildFallbackNonce(
            bundle.Application,
            bundle.Environment,
            bundle.Channel,
            bundle.OperatingSystem,
            bundle.Architecture);
        // The purpose is the same "client-sync" used for primary snapshots, so only the nonce
        // separates the two.
        var fallback = _verifier.Verify(
            bundle.Snapshot,
            bundle.Certificate,
            "client-sync",
            expectedNonce,
            DateTimeOffset.UtcNow);
        ValidateSnapshotTarget(fallback, runtime);
        // Mirror snapshots go under their own key, so the offline path and the security floor read
        // only the primary snapshot.
        await _cache.WriteAsync(
            VerifiedSourceSnapshotCacheKey,
            new CachedControlSnapshot(bundle.Snapshot, bundle.Certificate, DateTimeOffset.UtcNow),
            cancellationToken);
        // A verified mirror snapshot can also advance the mirror list, subject to the generation
        // check.
        await UpdateFallbackSourcesAsync(fallback, cancellationToken);

        // If the cached primary snapshot fails verification, this throws CryptographicException.
        // SyncWithSourceAsync then moves to the next mirror, and the offline step throws it as
        // well.
        var cached = await ReadValidCachedSnapshotAsync(cancellationToken);
        return ApplyPrimarySecurityFloor(fallback, cached, DateTimeOffset.UtcNow);
    }

    private async Task<IReadOnlyList<Uri>> ResolveFallbackSourcesAsync(CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;
        var result = new List<Uri>();
        var cached = await _cache.ReadAsync<CachedFallbackSources>(
            FallbackSourcesCacheKey,
            cancellationToken);
        // Cached sources come first. Entries outside their time window or with unusable URLs are
        // skipped, and the rest are ordered by ascending priority, with the stable sort keeping
        // list order on ties.
        if (cached is not null)
        {
            foreach (var source in cached.Sources
                .Where(source =>
                    (source.NotBefore is null || source.NotBefore <= now) &&
                    (source.NotAfter is null || source.NotAfter > now))
                .OrderBy(source => source.Priority))
            {
                if (TryCreateSafeFallbackUri(source.BaseUrl, out var uri))
                {
                    result.Add(uri!);
                }
            }
        }

        // Configured addresses follow, filtered by the same safety rule but not given a trailing
        // slash.
        result.AddRange(_options.GitHubFallbackBaseAddresses.Where(IsSafeFallbackUri));
        if (_options.GitHubFallbackBaseAddress is not null &&
            IsSafeFallbackUri(_options.GitHubFallbackBaseAddress))
        {
            result.Add(_options.GitHubFallbackBaseAddress);
        }
        // Duplicates are compared case-insensitively on the absolute URI, and the first occurrence
        // keeps its position.
        return result
            .DistinctBy(uri => uri.AbsoluteUri, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private async Task UpdateFallbackSourcesAsync(
        ControlSnapshot snapshot,
        CancellationToken cancellationToken)
    {
        // Nothing is stored unless the snapshot lists sources and carries a positive generation.
        if (snapshot.FallbackSources is not { Count: > 0 } || snapshot.FallbackSourceGeneration <= 0)
        {
            return;
        }
        // Only entries with an id, a recognised kind and a usable URL survive, and at most the
        // first 8 of them.
        var valid = snapshot.FallbackSources
            .Where(source =>
                !string.IsNullOrWhiteSpace(source.Id) &&
                source.Kind is "github-raw" or "https-static" &&
                TryCreateSafeFallbackUri(source.BaseUrl, out _))
            .Take(8)
            .ToArray();
        if (valid.Length == 0)
        {
            return;
        }
        var existing = await _cache.ReadAsync<CachedFallbackSources>(FallbackSourcesCacheKey,
            cancellationToken);
        // A stored generation of 5 blocks a snapshot of generation 4. A snapshot of generation 5
        // or higher replaces it. The unnormalized source entries are stored and normalized again
        // on read.
        if (existing is not null && existing.Generation > snapshot.FallbackSourceGeneration)
        {
            // Never accept a lower-generation source list as authoritative.
            return;
        }
        await _cache.WriteAsync(
            FallbackSourcesCacheKey,
            new CachedFallbackSources(
                snapshot.FallbackSourceGeneration,
                valid,
                DateTimeOffset.UtcNow),
            cancellationToken);
    }

    private static bool TryCreateSafeFallbackUri(string value, out Uri? uri)
    {
        if (Uri.TryCreate(value, UriKind.Absolute, out var parsed) && IsSafeFallbackUri(parsed))
        {
            // The trailing slash keeps relative resolution under the base path, so a base ending
            // in "/mirror" becomes "/mirror/".
            uri = parsed.AbsoluteUri.EndsWith("/", StringComparison.Ordinal)
                ? parsed
                : new(parsed.AbsoluteUri + "/", UriKind.Absolute);
            return true;
        }
        uri = null;
        return false;
    }

    private static bool IsSafeFallbackUri(Uri uri)
    {
        // A URI passes only if it uses HTTPS, has no user info or fragment, uses a host name
        // rather than an IP literal, and is not localhost, a .localhost name or a .local name.
        return uri.IsAbsoluteUri
            && uri.Scheme == Uri.UriSchemeHttps
            && string.IsNullOrEmpty(uri.UserInfo)
            && string.IsNullOrEmpty(uri.Fragment)
            && !IPAddress.TryParse(uri.Host, out _)
            && !string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase)
            && !uri.Host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)
            && !uri.Host.EndsWith(".local", StringComparison.OrdinalIgnoreCase);
    }

    private async Task<ControlSnapshot> GetOfflineSnapshotAsync(
        ClientRuntime runtime,
        CancellationToken cancellationToken)
    {
        var cached = await ReadValidCachedSnapshotAsync(cancellationToken)
            ?? throw new InvalidOperationException(
                "Garbeza and GitHub are unavailable and no valid signed snapshot is cached.");

        var envelope = cached.Envelope;
        var now = DateTimeOffset.UtcNow;
        var snapshot = cached.Snapshot;
        ValidateSnapshotTarget(snapshot, runtime);
        // For an envelope expiring at time T with 3600 grace seconds, the snapshot is returned
        // unchanged up to and including T plus one hour.
        var graceEnd = envelope.ExpiresAt.AddSeconds(snapshot.OfflineGraceSeconds);
        if (now <= graceEnd)
        {
            return snapshot;
        }

        // After the grace period, the decision becomes the snapshot's own offline-expiry
        // behaviour, and the release and announcements are withheld.
        return snapshot with
        {
            Decision = snapshot.OfflineExpiryBehavior,
            Reason = "offline_grace_expired",
            Release = null,
            Announcements = []
        };
    }

    private async Task<ValidatedCachedSnapshot?> ReadValidCachedSnapshotAsync(
        CancellationToken cancellationToken)
    {
        var cached = await _cache.ReadAsync<CachedControlSnapshot>(SnapshotCacheKey, cancellationToken);
        if (cached is null)
        {
            return null;
        }

        var envelope = cached.Envelope;
        // Both keys are disposed at the end of this method.
        using var intermediate = cached.Certificate.CreatePublicKey();
        using var root = ImportRoot();
        // The certificate and envelope are checked as of the envelope's issue time, with zero skew
        // and the envelope's own nonce. An expired snapshot therefore still reads as valid, and
        // callers judge its age from ExpiresAt.
        var validCache = cached.Certificate.Verify(envelope.IssuedAt, root, "client-sync")
            && envelope.Verify("client-sync", envelope.Nonce, envelope.IssuedAt, intermediate, TimeSpan.Zero);
        // A tampered or corrupt cache entry throws, while an empty cache returns null.
        if (!validCache)
        {
            throw new CryptographicException("The cached Garbeza snapshot is invalid.");
        }

        var snapshot = JsonSerializer.Deserialize<ControlSnapshot>(envelope.Payload, JsonDefaults.Options)
            ?? throw new CryptographicException("The cached snapshot payload is empty.");
        return new ValidatedCachedSnapshot(envelope, snapshot);
    }

    private static ControlSnapshot ApplyPrimarySecurityFloor(
        ControlSnapshot fallback,
        ValidatedCachedSnapshot? cached,
        DateTimeOffset now)
    {
        // When there is no cached primary snapshot, or its grace period is over, a fallback
        // snapshot is capped at "restricted". A fallback alone can therefore never grant full
        // access, and its ban expiry is cleared because "restricted" is not a ban. A fallback
        // "deny" is already stricter, so it stands with its own reason and ban expiry.
        if (cached is null || now > cached.Value.Envelope.ExpiresAt.AddSeconds(cached.Value.Snapshot.OfflineGraceSeconds))
        {
            if (DecisionSeverity(fallback.Decision) == 3)
            {
                return fallback;
            }
            return fallback with
            {
                Decision = "restricted",
                Reason = "github_fallback_without_recent_primary_policy",
                BanExpiresAt = null
            };
        }
        // A cached primary "restricted" (severity 2) over a mirror decision of severity 1 yields
        // "restricted", with the primary reason or "cached_primary_security_floor". Equal
        // severities keep the mirror's decision, reason and ban expiry.
        var primary = cached.Value.Snapshot;
        var primarySeverity = DecisionSeverity(primary.Decision);
        var fallbackSeverity = DecisionSeverity(fallback.Decision);
        var primaryMoreRestrictive = primarySeverity > fallbackSeverity;
        return fallback with
        {
            Decision = primaryMoreRestrictive ? primary.Decision : fallback.Decision,
            Reason = primaryMoreRestrictive
                ? primary.Reason ?? "cached_primary_security_floor"
                : fallback.Reason,
            BanExpiresAt = primaryMoreRestrictive ? primary.BanExpiresAt : fallback.BanExpiresAt,
            Maintenance = fallback.Maintenance || primary.Maintenance,
            OfflineGraceSeconds = Math.Min(
                fallback.OfflineGraceSeconds,
                primary.OfflineGraceSeconds)
        };
    }

    private static int DecisionSeverity(string decision)
    {
        // The comparison ignores case, and any value other than deny or restricted ranks lowest.
        return decision.ToLowerInvariant() switch
        {
            "deny" => 3,
            "restricted" => 2,
            _ => 1
        };
    }

    private void ValidateSnapshotTarget(ControlSnapshot snapshot, ClientRuntime runtime)
    {
        // A snapshot without a release passes. Otherwise channel, OS and architecture must match,
        // ignoring case.
        if (snapshot.Release is { } release
            && (!string.Equals(release.Channel, _options.Channel, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(release.OperatingSystem, runtime.OperatingSystem,
                    StringComparison.OrdinalIgnoreCase)
                || !string.Equals(release.Architecture, runtime.Architecture,
                    StringComparison.OrdinalIgnoreCase)))
        {
            // CryptographicException makes a mirror count as failed, while on the primary path it
            // propagates, since IsSourceUnavailable does not accept it.
            throw new CryptographicException(
                "The signed release target does not match this running client.");
        }
    }

    private static bool IsSourceUnavailable(Exception exception)
    {
        // Network errors, timeouts surfacing as TaskCanceledException, 5xx, 408, 429, and error
        // bodies that were not a parseable envelope all count as "server unavailable". Other
        // structured API errors do not.
        return exception is HttpRequestException
            or TaskCanceledException
            || exception is GarbezaApiException
            {
                StatusCode: >= 500 or 408 or 429
            } || (exception is GarbezaApiException { IsUnstructuredResponse: true });
    }

    private static bool IsFallbackFailure(Exception exception)
    {
        // Mirrors are given up on more readily: any API error, signature failure, bad data or
        // malformed JSON moves on to the next one.
        return IsSourceUnavailable(exception)
            || exception is GarbezaApiException
            or CryptographicException
            or InvalidDataException
            or JsonException;
    }

    private static string BuildFallbackNonce(
        string application,
        string environment,
        string channel,
        string operatingSystem,
        string architecture)
    {
        // Only OS and architecture are lowercased, matching their case-insensitive comparison in
        // the target check.
        return $"fallback:{application}:{environment}:{channel}:" +
            $"{operatingSystem.ToLowerInvariant()}:{architecture.ToLowerInvariant()}";
    }

    private static string EscapePathSegment(string value)
    {
        // " Stable " becomes "stable" before escaping.
        return Uri.EscapeDataString(value.Trim().ToLowerInvariant());
    }

    private string ClientOperationPath(string operation)
    {
        // The leading slash is removed because a rooted path would drop any path segment of the
        // base address when resolved.
        return GarbezaProtocol.BuildClientOperationPath(
            _options.ApiId,
            _options.EnvironmentId,
            operation).TrimStart('/');
    }

    private ECDsa ImportRoot()
    {
        // The caller owns and disposes the returned key.
        var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Base64Url.Decode(_options.RootPublicKey), out _);
        return key;
    }

    private async Task<TResponse> SendAsync<TRequest, TResponse>(
        HttpMethod method,
        string uri,
        TRequest request,
        CancellationToken cancellationToken)
    {
        using var message = new HttpRequestMessage(method, uri)
        {
            Content = JsonContent.Create(request, options: JsonDefaults.Options)
        };
        // Every call gets a fresh request id and idempotency key, so two calls are never treated
        // as one by the server.
        message.Headers.TryAddWithoutValidation("X-Request-ID", Guid.NewGuid().ToString());
        message.Headers.TryAddWithoutValidation("Idempotency-Key", Guid.NewGuid().ToString());
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw await CreateApiExceptionAsync(response, cancellationToken);
        }
        // The payload is unwrapped from the response envelope, and a null body becomes
        // InvalidDataException.
        var envelope = await response.Content.ReadFromJsonAsync<ApiResponse<TResponse>>(
            JsonDefaults.Options,
            cancellationToken)
            ?? throw new InvalidDataException("Garbeza returned an empty response.");
        return envelope.Data;
    }

    private async Task<TResponse> SendGetAsync<TResponse>(
        string uri,
        CancellationToken cancellationToken)
    {
        // GET carries no body and no idempotency key.
        using var message = new HttpRequestMessage(HttpMethod.Get, uri);
        message.Headers.TryAddWithoutValidation("X-Request-ID", Guid.NewGuid().ToString());
        using var response = await _httpClient.SendAsync(message, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw await CreateApiExceptionAsync(response, cancellationToken);
        }
        var envelope = await response.Content.ReadFromJsonAsync<ApiResponse<TResponse>>(
            JsonDefaults.Options,
            cancellationToken)
            ?? throw new InvalidDataException("Garbeza returned an empty response.");
        return envelope.Data;
    }

    private static async Task<GarbezaApiException> CreateApiExceptionAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        ApiErrorResponse? errorEnvelope = null;
        // Only JsonException is swallowed, which leaves the envelope null and marks the error as
        // unstructured.
        try
        {
            errorEnvelope = await response.Content.ReadFromJsonAsync<ApiErrorResponse>(
                JsonDefaults.Options, cancellationToken);
        }
        catch (JsonException)
        {
        }
        // The request id comes from the body if present, otherwise from the response header.
        // Retryable is true only when the body says so explicitly.
        return new GarbezaApiException(
            (int)response.StatusCode,
            errorEnvelope?.Error.Code ?? "INTERNAL_ERROR",
            errorEnvelope?.Error.Message ?? "Garbeza request failed.",
            errorEnvelope?.RequestId ?? (response.Headers.TryGetValues("X-Request-Id", out var values)
                ? values.FirstOrDefault() : null),
            errorEnvelope?.Error.Retryable == true,
            errorEnvelope?.Error.RetryAfterSeconds,
            errorEnvelope is null);
    }
}
