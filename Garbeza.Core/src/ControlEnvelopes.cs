/*
 * Immutable records that System.Text.Json reads and writes using explicit camel-case property
 * names, so renaming a C# property leaves the JSON unchanged. ControlSnapshot is the outer
 * envelope. It can hold one ReleaseManifest, which can in turn hold AndroidReleaseMetadata, plus a
 * list of AnnouncementView entries.
 */
using System.Text.Json.Serialization;

namespace Garbeza.Core;

/// <summary>
/// Release can be null when no release is supplied. FallbackSourceGeneration defaults to 0 and
/// FallbackSources to null, so code that builds a snapshot may leave out both.
/// </summary>
public sealed record ControlSnapshot(
    [property: JsonPropertyName("decision")] string Decision,
    [property: JsonPropertyName("reason")] string Reason,
    [property: JsonPropertyName("banExpiresAt")] DateTimeOffset? BanExpiresAt,
    [property: JsonPropertyName("maintenance")] bool Maintenance,
    [property: JsonPropertyName("offlineGraceSeconds")] int OfflineGraceSeconds,
    [property: JsonPropertyName("offlineExpiryBehavior")] string OfflineExpiryBehavior,
    [property: JsonPropertyName("nextSyncSeconds")] int NextSyncSeconds,
    [property: JsonPropertyName("release")] ReleaseManifest? Release,
    [property: JsonPropertyName("announcements")] IReadOnlyList<AnnouncementView> Announcements,
    [property: JsonPropertyName("fallbackSourceGeneration")] long FallbackSourceGeneration = 0,
    [property: JsonPropertyName("fallbackSources")] IReadOnlyList<FallbackSource>? FallbackSources = null);

/// <summary>
/// Describes one package build with its size, its SHA-256 string and a primary DownloadUrl. Both
/// fallback URL fields and AndroidPackage default to null.
/// </summary>
public sealed record ReleaseManifest(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("operatingSystem")] string OperatingSystem,
    [property: JsonPropertyName("architecture")] string Architecture,
    [property: JsonPropertyName("packageFormat")] string PackageFormat,
    [property: JsonPropertyName("minimumUpgradableVersion")] string MinimumUpgradableVersion,
    [property: JsonPropertyName("packageSize")] long PackageSize,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("isMandatory")] bool IsMandatory,
    [property: JsonPropertyName("releaseNotes")] string ReleaseNotes,
    [property: JsonPropertyName("publishedAt")] DateTimeOffset PublishedAt,
    [property: JsonPropertyName("downloadUrl")] string DownloadUrl,
    [property: JsonPropertyName("fallbackDownloadUrl")] string? FallbackDownloadUrl = null,
    [property: JsonPropertyName("fallbackDownloadUrls")] IReadOnlyList<string>? FallbackDownloadUrls = null,
    [property: JsonPropertyName("androidPackage")] AndroidReleaseMetadata? AndroidPackage = null);

/// <summary>
/// Severity and Display are typed as AnnouncementSeverity and AnnouncementDisplay rather than
/// strings, so their JSON form follows how those types serialize.
/// </summary>
public sealed record AnnouncementView(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("body")] string Body,
    [property: JsonPropertyName("severity")] AnnouncementSeverity Severity,
    [property: JsonPropertyName("display")] AnnouncementDisplay Display);

/// <summary>
/// Pairs an Android package name with a numeric version code stored as a long. In this file it
/// appears only as ReleaseManifest.AndroidPackage.
/// </summary>
public sealed record AndroidReleaseMetadata(
    [property: JsonPropertyName("packageName")] string PackageName,
    [property: JsonPropertyName("versionCode")] long VersionCode);
