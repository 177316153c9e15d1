/*
 * Contract for asynchronously collecting a device fingerprint as a FingerprintResult, optionally
 * cancellable.
 */
using Garbeza.Core;

namespace Garbeza.Sdk;

public interface IFingerprintProvider
{
    Task<FingerprintResult> CollectAsync(CancellationToken cancellationToken = default);
}
