/*
 * Key-value settings store with string values, a batch write through SetManyAsync, and boolean
 * helpers.
 */
namespace Zensavex.Application.Services;

public interface ISettingsService
{
    Task<string?> GetAsync(string key, CancellationToken cancellationToken = default);
    Task SetAsync(string key, string value, CancellationToken cancellationToken = default);
    Task SetManyAsync(IReadOnlyDictionary<string, string> values, CancellationToken cancellationToken = default);
    /// <summary>
    /// defaultValue is the fallback result when no boolean is stored for the key.
    /// </summary>
    Task<bool> GetBoolAsync(string key, bool defaultValue, CancellationToken cancellationToken = default);
    Task SetBoolAsync(string key, bool value, CancellationToken cancellationToken = default);
}
