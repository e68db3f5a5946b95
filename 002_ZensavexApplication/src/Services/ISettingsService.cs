namespace Zensavex.Application.Services;

/// <summary>
/// Key/value settings backed by persistence. Values are stored as JSON text per <c>docs/SCHEMA.md</c>;
/// callers serialize/deserialize their own types.
/// </summary>
public interface ISettingsService
{
    Task<string?> GetAsync(string key, CancellationToken cancellationToken = default);

    Task SetAsync(string key, string? value, CancellationToken cancellationToken = default);

    /// <summary>Upserts every entry atomically (single <c>SaveChangesAsync</c>).</summary>
    Task SetManyAsync(
        IReadOnlyDictionary<string, string> values,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads several keys in one round-trip (via the repository's bulk query). The default interface
    /// implementation loops <see cref="GetAsync"/>; concrete services override it with <c>GetManyAsync</c>.
    /// </summary>
    async Task<IReadOnlyDictionary<string, string?>> GetManyAsync(
        IReadOnlyCollection<string> keys,
        CancellationToken cancellationToken = default)
    {
        // Ordinal comparison means keys differing only by case are read and returned as separate
        // entries.
        var values = new Dictionary<string, string?>(keys.Count, StringComparer.Ordinal);
        foreach (var key in keys)
        {
            // Duplicate keys are fetched once, so a collection with repeats yields fewer entries
            // than keys.Count.
            if (!values.ContainsKey(key))
            {
                // An absent key is still added with a null value, so every requested key appears
                // in the result. Reads run one at a time, and cancellation stops the loop at the
                // next await.
                values[key] = await GetAsync(key, cancellationToken);
            }
        }

        return values;
    }

    /// <summary>
    /// Reads a boolean setting stored as JSON literal <c>true</c>/<c>false</c>, falling back to
    /// <paramref name="defaultValue"/> when the key is absent or not parseable.
    /// </summary>
    Task<bool> GetBoolAsync(
        string key, bool defaultValue, CancellationToken cancellationToken = default);

    /// <summary>Stores a boolean setting as JSON literal <c>true</c>/<c>false</c>.</summary>
    Task SetBoolAsync(
        string key, bool value, CancellationToken cancellationToken = default);
}
