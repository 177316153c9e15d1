/*
 * Contract for asynchronously installing a release from its manifest and a package stream.
 */
using Garbeza.Core;

namespace Garbeza.Sdk;

public interface IUpdateInstaller
{
    Task InstallAsync(ReleaseManifest release, Stream package, CancellationToken cancellationToken = default);
}
