// Runs every GarbezaClient call once against the stand-in control server (stubs/ControlServer).
// Usage: dotnet run --project examples/Quickstart [base address, default http://127.0.0.1:5080/]
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Garbeza.Core;
using Garbeza.Sdk;

// Runs the client calls in an order where each step feeds the next. Activation comes first because
// heartbeat and the receipt-checked calls need it, and its InstallationId and Receipt go into the
// feedback request. The feedback id and upload token from that request authorise the attachment
// upload. When sync offers a release, that release drives the download. A temporary folder holds
// the note and the package and is removed at the end.
var options = new GarbezaClientOptions
{
    BaseAddress = new Uri(args.Length > 0 ? args[0] : "http://127.0.0.1:5080/"),
    ApiId = "7f6116c9-1d67-4f3b-b7ed-a8d57daf1788",
    ApplicationId = "692a4739-397b-41a1-ae22-b0d2dda86ecc",
    EnvironmentId = "9e0aeab8-5336-4920-9ea7-bdad5382e123",
    // The public half of the stand-in's root key, as base64url SubjectPublicKeyInfo.
    RootPublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEDq8g3g-90D3elIjDQMxoP1SATQLwQ9jcAUU1veJQMd97-dqPwafFBautyLcXeDoSM45ott7EEo2nAddSiLw1fw"
};
using var httpClient = new HttpClient();
// The in-memory cache holds the activation and the snapshots that later calls read back, and it
// lasts only as long as this process, so each run activates again.
var client = new GarbezaClient(httpClient, options, new MemoryCache());
// Version, operating system and architecture sent with sync and history; the server offers a
// release only when it is above this version and built for the same target.
var runtime = new ClientRuntime("1.0.0", "linux", "x64");

// A new installation id on every run, so each run registers a separate installation.
var activation = await client.ActivateAsync(Guid.NewGuid(), new MachineFingerprintProvider(), runtime);
Console.WriteLine($"Activated installation {activation.InstallationId}, receipt signed by {activation.Receipt.KeyId}");

var sync = await client.SyncWithSourceAsync(runtime);
Console.WriteLine($"Sync from {sync.Source}: {sync.Snapshot.Decision} ({sync.Snapshot.Reason}), maintenance {sync.Snapshot.Maintenance}");
Console.WriteLine(sync.Snapshot.Release is { } offered
    ? $"Offered release {offered.Version} ({offered.PackageSize} bytes, mandatory {offered.IsMandatory})"
    : "No release offered");
foreach (var announcement in sync.Snapshot.Announcements)
    Console.WriteLine($"Announcement [{announcement.Severity}] {announcement.Title}: {announcement.Body}");

var heartbeat = await client.HeartbeatAsync(runtime);
Console.WriteLine($"Heartbeat at {heartbeat.ServerTime:O}, next in {heartbeat.NextHeartbeatSeconds} s");

foreach (var item in await client.GetReleaseHistoryAsync(runtime))
    Console.WriteLine($"Release {item.Version} published {item.PublishedAt:yyyy-MM-dd}: {item.ReleaseNotes}");

var challenge = await client.ChallengeConnectivityAsync();
Console.WriteLine($"Connectivity proven by a signed challenge at {challenge.ServerTime:O}");

var submitted = await client.SubmitFeedbackAsync(new SubmitFeedbackRequest
{
    InstallationId = activation.InstallationId,
    Receipt = activation.Receipt,
    Message = "The quickstart ran."
});
Console.WriteLine($"Feedback {submitted.FeedbackId} submitted");
// Creates a new, uniquely named folder, so runs never share the note or the package.
var folder = Directory.CreateTempSubdirectory("garbeza-quickstart-");
var notePath = Path.Combine(folder.FullName, "note.txt");
await File.WriteAllTextAsync(notePath, "Attached by the quickstart.");
var attachment = await client.UploadFeedbackAttachmentAsync(submitted.FeedbackId, submitted.UploadToken, notePath, "text/plain");
Console.WriteLine($"Attached {attachment.FileName} ({attachment.ContentType}, {attachment.Size} bytes)");
foreach (var thread in await client.GetFeedbackHistoryAsync())
    Console.WriteLine($"Feedback thread {thread.Id} [{thread.Status}]: {thread.Message}");

if (sync.Snapshot.Release is { } release)
{
    // File.Create truncates any existing file. With await using, the stream is closed at the end
    // of this block, before the folder is deleted below.
    await using var package = File.Create(Path.Combine(folder.FullName, "package.bin"));
    // The package bytes are hashed while they are written here, and the call throws if the hash
    // does not match release.Sha256.
    await client.DownloadAndVerifyAsync(release, package, new ConsoleProgress());
    Console.WriteLine($"Release {release.Version} downloaded and verified (SHA-256 {release.Sha256})");
}
// Recursive delete of the note and the package; it runs only after the package stream above has
// been disposed.
folder.Delete(true);

/// <summary>
/// Hashes a few traits of this machine; the SDK's WindowsFingerprintProvider runs only on Windows.
/// </summary>
sealed class MachineFingerprintProvider : IFingerprintProvider
{
    /// <summary>
    /// Each trait is hashed before use, and the device id is the hash of the joined "key:hash"
    /// lines. It therefore stays the same as long as the machine name and the OS description do not
    /// change.
    /// </summary>
    public Task<FingerprintResult> CollectAsync(CancellationToken cancellationToken = default)
    {
        var evidence = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal)
        {
            ["machineName"] = [Hash(Environment.MachineName)],
            ["osDescription"] = [Hash(System.Runtime.InteropServices.RuntimeInformation.OSDescription)]
        };
        var deviceId = Hash(string.Join("\n", evidence.Select(pair => $"{pair.Key}:{pair.Value[0]}")));
        return Task.FromResult(new FingerprintResult(FingerprintKind.Native, 1, deviceId, evidence));
    }

    /// <summary>
    /// Lowercase hex of SHA-256 over the UTF-8 bytes, always 64 characters.
    /// </summary>
    private static string Hash(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
}

/// <summary>
/// Prints each report as it comes; Progress&lt;T&gt; would post it to the thread pool, out of order.
/// </summary>
sealed class ConsoleProgress : IProgress<PackageDownloadProgress>
{
    /// <summary>
    /// SourceIndex counts from zero, so index 0 with a SourceCount of 2 prints "source 1 of 2".
    /// </summary>
    public void Report(PackageDownloadProgress value) =>
        Console.WriteLine($"Download from source {value.SourceIndex + 1} of {value.SourceCount}: {value.BytesReceived} of {value.TotalBytes} bytes");
}

/// <summary>
/// Stores each value serialized, as a real cache would, so a value reads back only through JSON.
/// </summary>
sealed class MemoryCache : IGarbezaCache
{
    private readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);

    /// <summary>
    /// A missing key gives default, which is null for reference types. This is how the client sees
    /// that nothing is cached.
    /// </summary>
    public Task<T?> ReadAsync<T>(string key, CancellationToken cancellationToken = default) =>
        Task.FromResult(_values.TryGetValue(key, out var json) ? JsonSerializer.Deserialize<T>(json, JsonDefaults.Options) : default);

    public Task WriteAsync<T>(string key, T value, CancellationToken cancellationToken = default)
    {
        // Replaces any earlier value under the same key.
        _values[key] = JsonSerializer.Serialize(value, JsonDefaults.Options);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Removing a key that is not present does nothing.
    /// </summary>
    public Task DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        _values.Remove(key);
        return Task.CompletedTask;
    }
}
