/*
 * Stores settings as string rows looked up by exact key through the EF Core context. Reads use
 * no-tracking queries and give null for a key with no row. Writes load the rows that already exist
 * for the given keys, update those, add the rest, and then save once. The bool helpers layer
 * parsing and formatting on top of the string calls.
 */
using Microsoft.EntityFrameworkCore;
using Zensavex.Persistence;
using Zensavex.Domain.Entities;

namespace Zensavex.Application.Services;

public class SettingsService : ISettingsService
{
    private readonly ZensavexDbContext _db;

    public SettingsService(ZensavexDbContext db)
    {
        _db = db;
    }

    public async Task<string?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        var setting = await _db.Settings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == key, cancellationToken);
        return setting?.ValueJson;
    }

    public async Task<IReadOnlyDictionary<string, string?>> GetManyAsync(IReadOnlyCollection<string> keys, CancellationToken cancellationToken = default)
    {
        // keys.Contains becomes a SQL IN over the supplied keys; keys with no row map to null, so
        // every requested key is in the result, as ISettingsService.GetManyAsync promises.
        var settings = await _db.Settings
            .AsNoTracking()
            .Where(s => keys.Contains(s.Key))
            .Select(s => new { s.Key, s.ValueJson })
            .ToListAsync(cancellationToken);

        // Distinct is needed because ToDictionary throws on a repeated key, so a request for
        // ["a","a","b"] yields the entries a and b.
        var result = keys.Distinct().ToDictionary(key => key, string? (_) => null);
        foreach (var setting in settings)
            result[setting.Key] = setting.ValueJson;

        return result;
    }

    public Task SetAsync(string key, string value, CancellationToken cancellationToken = default)
        => SetManyAsync(new Dictionary<string, string> { [key] = value }, cancellationToken);

    public async Task SetManyAsync(IReadOnlyDictionary<string, string> values, CancellationToken cancellationToken = default)
    {
        var keys = values.Keys.ToList();
        // This query is tracked, unlike the reads, so the plain assignment to ValueJson below is
        // detected and written by SaveChangesAsync.
        var existing = await _db.Settings.Where(s => keys.Contains(s.Key)).ToDictionaryAsync(s => s.Key, cancellationToken);

        foreach (var (key, value) in values)
        {
            if (existing.TryGetValue(key, out var setting))
            {
                setting.ValueJson = value;
            }
            else
            {
                _db.Settings.Add(new Setting { Key = key, ValueJson = value });
            }
        }

        // SaveChangesAsync commits the inserts and updates together.
        await _db.SaveChangesAsync(cancellationToken);
    }

    public async Task<bool> GetBoolAsync(string key, bool defaultValue, CancellationToken cancellationToken = default)
    {
        var value = await GetAsync(key, cancellationToken);
        // A missing row or an unparseable value such as "yes" returns defaultValue, while
        // bool.TryParse accepts any casing, so "True" gives true.
        return bool.TryParse(value, out var parsed) ? parsed : defaultValue;
    }

    /// <summary>
    /// Writes "true" or "false", which GetBoolAsync parses back.
    /// </summary>
    public Task SetBoolAsync(string key, bool value, CancellationToken cancellationToken = default)
        => SetAsync(key, value.ToString().ToLowerInvariant(), cancellationToken);
}
