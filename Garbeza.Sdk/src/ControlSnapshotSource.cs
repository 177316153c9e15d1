/*
 * Enumerates three origins a control snapshot can be tagged with.
 */
namespace Garbeza.Sdk;
public enum ControlSnapshotSource { Primary, GitHubFallback, CachedOffline }
