/*
 * Hosts the control server in process through WebApplicationFactory<Program> with test settings
 * under the ControlServer section. It builds GarbezaClient instances whose requests pass first
 * through an optional Intercept hook, then to the in-memory server. The root public key that
 * clients check is derived from the server's own configured signing key. Every client from one
 * StandIn shares a single TestCache. FixedFingerprint keeps activations on one device.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Garbeza.Core;
using Garbeza.Sdk;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Garbeza.Tests;

/// <summary>
/// The stand-in control server run in-process, and clients joined to it as a caller joins them.
/// Its TestServer answers any host and scheme, so the https mirror addresses reach it too.
/// </summary>
public sealed class StandIn : IDisposable
{
    public const string Mirror = "https://mirror.garbeza.test/";
    private readonly WebApplicationFactory<Program> _factory;

    public StandIn(params (string Key, string Value)[] settings)
    {
        // Each pair is prefixed, so ("ApiId", "x") becomes ControlServer:ApiId.
        _factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
            builder.ConfigureAppConfiguration((_, configuration) => configuration.AddInMemoryCollection(
                settings.Select(setting => KeyValuePair.Create("ControlServer:" + setting.Key, (string?)setting.Value)))));
        // Reading Services builds and starts the host, so the settings read here are the ones the
        // server runs with.
        Settings = _factory.Services.GetRequiredService<IConfiguration>().GetSection("ControlServer");
        using var root = ECDsa.Create();
        // Only the public part is kept: its SubjectPublicKeyInfo bytes are exported as Base64Url,
        // and the key itself is disposed.
        root.ImportFromPem(Settings["RootSigningKeyPem"]);
        RootPublicKey = Base64Url.Encode(root.ExportSubjectPublicKeyInfo());
    }

    public IConfigurationSection Settings { get; }
    public string RootPublicKey { get; }
    /// <summary>
    /// All clients share this cache, so a client made later reads what an earlier one wrote.
    /// </summary>
    public TestCache Cache { get; } = new();
    public ClientRuntime Runtime { get; } = new("1.0.0", "linux", "x64");

    /// <summary>
    /// Answers a request in place of the server when it returns a response; null passes it on.
    /// </summary>
    public Func<HttpRequestMessage, Task<HttpResponseMessage?>>? Intercept { get; set; }

    /// <summary>
    /// Null arguments fall back to the configured environment and root key. A test can pass another
    /// root key to exercise a mismatch.
    /// </summary>
    public GarbezaClient Client(string? rootPublicKey = null, string? environmentId = null, Uri? mirror = null) =>
        new(new HttpClient(new InterceptingHandler(this) { InnerHandler = _factory.Server.CreateHandler() }),
            new GarbezaClientOptions
            {
                BaseAddress = new Uri("http://localhost/"),
                ApiId = Settings["ApiId"]!,
                ApplicationId = Settings["ApplicationId"]!,
                EnvironmentId = environmentId ?? Settings["EnvironmentId"]!,
                RootPublicKey = rootPublicKey ?? RootPublicKey,
                GitHubFallbackBaseAddress = mirror
            },
            Cache);

    public async Task<GarbezaClient> ActivatedClient(Uri? mirror = null)
    {
        var client = Client(mirror: mirror);
        // Each call activates with a fresh Guid and the same device fingerprint.
        await client.ActivateAsync(Guid.NewGuid(), new FixedFingerprint(), Runtime);
        return client;
    }

    public void Dispose() => _factory.Dispose();

    private sealed class InterceptingHandler(StandIn standIn) : DelegatingHandler
    {
        /// <summary>
        /// The hook is called without the cancellation token. A null result sends the request on to
        /// the server's handler.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            (standIn.Intercept is { } intercept ? await intercept(request) : null)
            ?? await base.SendAsync(request, cancellationToken);
    }
}

/// <summary>
/// Reports the same device id and a single component on every call.
/// </summary>
public sealed class FixedFingerprint : IFingerprintProvider
{
    public const string DeviceId = "device-1";

    public Task<FingerprintResult> CollectAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new FingerprintResult(FingerprintKind.Native, 1, DeviceId,
            new Dictionary<string, IReadOnlyList<string>> { ["machineName"] = ["hash"] }));
}

/// <summary>
/// Keeps each value as JSON written with JsonDefaults.Options, as a real cache would.
/// </summary>
public sealed class TestCache : IGarbezaCache
{
    /// <summary>
    /// The ordinal comparer keeps keys that differ only in case apart.
    /// </summary>
    public Dictionary<string, string> Values { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// A missing key yields default, which is null for reference types.
    /// </summary>
    public Task<T?> ReadAsync<T>(string key, CancellationToken cancellationToken = default) =>
        Task.FromResult(Values.TryGetValue(key, out var json) ? JsonSerializer.Deserialize<T>(json, JsonDefaults.Options) : default);

    public Task WriteAsync<T>(string key, T value, CancellationToken cancellationToken = default)
    {
        // Storing text means each read returns a new object, never the instance that was written.
        Values[key] = JsonSerializer.Serialize(value, JsonDefaults.Options);
        return Task.CompletedTask;
    }

    public Task DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        // Removing a key that is absent does nothing.
        Values.Remove(key);
        return Task.CompletedTask;
    }
}
