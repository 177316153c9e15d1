/*
 * Async string-keyed cache contract with typed read and write and a delete; reads return a
 * nullable T.
 */
namespace Garbeza.Sdk;

public interface IGarbezaCache
{
    Task<T?> ReadAsync<T>(string key, CancellationToken cancellationToken = default);
    Task WriteAsync<T>(string key, T value, CancellationToken cancellationToken = default);
    Task DeleteAsync(string key, CancellationToken cancellationToken = default);
}
