/*
 * Builds a Windows machine fingerprint from four traits: the registry machine GUID, the system
 * drive root, the machine name and the OS architecture. Each trait is trimmed and hashed with the
 * salt on its own, so the raw map holds only hashes, and a blank or missing trait becomes an empty
 * list that drops out. The kept traits are formatted as key:hash lines, sorted ordinally, joined
 * with newlines and hashed again to give the final fingerprint.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Garbeza.Core;
using Microsoft.Win32;

namespace Garbeza.Sdk;

[SupportedOSPlatform("windows")]
public sealed class WindowsFingerprintProvider : IFingerprintProvider
{
    /// <summary>
    /// Mixed into every hash, so the same machine yields different fingerprints under different
    /// salts.
    /// </summary>
    private readonly string _protocolSalt;

    public WindowsFingerprintProvider(string protocolSalt) => _protocolSalt = protocolSalt;

    public Task<FingerprintResult> CollectAsync(CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("WindowsFingerprintProvider requires Windows.");
        var machineGuid = Values(ReadMachineGuid());
        var systemDrive = Values(Path.GetPathRoot(Environment.SystemDirectory));
        var machineName = Values(Environment.MachineName);
        var architecture = Values(RuntimeInformation.OSArchitecture.ToString());
        var raw = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal)
        {
            ["machineGuid"] = machineGuid,
            ["systemDrive"] = systemDrive,
            ["machineName"] = machineName,
            ["osArchitecture"] = architecture
        };
        // The ordinal sort makes the material independent of dictionary order, so lines such as
        // machineGuid:… and machineName:… join in the same sequence on every run.
        var material = raw.Where(pair => pair.Value.Count > 0)
            .SelectMany(pair => pair.Value.Select(value => $"{pair.Key}:{value}"))
            .Order(StringComparer.Ordinal);
        var fingerprint = Hash(string.Join("\n", material));
        return Task.FromResult(new FingerprintResult(FingerprintKind.Native, 1, fingerprint, raw));
    }

    private IReadOnlyList<string> Values(string? value) =>
        string.IsNullOrWhiteSpace(value) ? [] : [Hash(value.Trim())];
    private string Hash(string value)
    {
        // The NUL separators keep the prefix, salt and value apart, so shifting characters between
        // salt and value changes the hashed bytes.
        var bytes = Encoding.UTF8.GetBytes("garbeza-native-v1\0" + _protocolSalt + "\0" + value);
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    [SupportedOSPlatform("windows")]
    private static string? ReadMachineGuid()
    {
        // A missing key or a non-string value gives null, which omits this trait. The 64-bit view
        // holds the value on 64-bit Windows, so a 32-bit build reads it there too; 32-bit Windows
        // has only the one view.
        using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return key?.GetValue("MachineGuid") as string;
    }
}
