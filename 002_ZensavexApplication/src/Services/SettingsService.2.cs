/*
 * Stores settings as key and value rows through EF Core. Single reads run untracked. SetAsync and
 * SetBoolAsync both go through SetManyAsync, which loads the existing rows for the given keys,
 * updates or adds each one, and commits them all in one SaveChanges. Boolean settings are written
 * as "true" or "false" and read back with a caller-supplied default.
 */
using Zensavex.Domain.Entities;
using Zensavex.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Zensavex.Application.Services;

public class SettingsService(ZensavexDbContext db) : ISettingsService
{
    public async Task<string?> GetAsync(string key, CancellationToken cancellationToken = default)
    {
        // AsNoTracking leaves the row unattached, so reading does not add it to the change tracker
        // that SetManyAsync later saves.
        var setting = await db.Settings
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.Key == key, cancellationToken);

        return setting?.ValueJson;
    }

    public Task SetAsync(string key, string value, CancellationToken cancellationToken = default) =>
        SetManyAsync(new Dictionary<string, string> { [key] = value }, cancellationToken);

    public async Task SetManyAsync(IReadOnlyDictionary<string, string> values, CancellationToken cancellationToken = default)
    {
        // The keys are copied into a list so that Contains can be translated into a single IN
        // query.
        var keys = values.Keys.ToList();
        var existing = await db.Settings
            .Where(s => keys.Contains(s.Key))
            .ToDictionaryAsync(s => s.Key, cancellationToken);

        foreach (var (key, value) in values)
        {
            if (existing.TryGetValue(key, out var entity))
                entity.ValueJson = value;
            else
                db.Settings.Add(new Setting { Key = key, ValueJson = value });
        }

        // All updates and inserts are saved in one call, so with a relational provider a batch
        // either commits completely or not at all.
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task<bool> GetBoolAsync(string key, bool defaultValue, CancellationToken cancellationToken = default)
    {
        var raw = await GetAsync(key, cancellationToken);
        // Both a missing key and an unparsable value fall back to defaultValue; bool.TryParse
        // ignores case, so "True" also reads as true.
        return bool.TryParse(raw, out var b) ? b : defaultValue;
    }

    public Task SetBoolAsync(string key, bool value, CancellationToken cancellationToken = default)
        => SetAsync(key, value ? "true" : "false", cancellationToken);
}
