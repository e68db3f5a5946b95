using System.Text.Json;
using System.Text.RegularExpressions;
using Zensavex.Application.Services.Diagnostics;
using Zensavex.Domain;

namespace Zensavex.Application.Services.SkillCatalog;

/// <summary>
/// Last-good cache for discovery replies at <c>{data}/catalog/{source}.json</c>. Only replies fetched
/// from the network are written back (the caller enforces that); cache-as-fallback and explicit offline
/// show the entry with a stale flag instead of erroring. Schema-versioned; an unreadable or oversize
/// file is a cache miss, never a crash.
/// </summary>
public sealed partial class SkillCatalogCache
{
    // 1 — initial envelope. Bump (and handle the mismatch as a miss) on any shape change.
    private const int Schema = 1;

    // A discovery reply over 32 MiB is not a catalog payload; treat like a cache miss.
    private const long MaxBytes = 32L * 1024 * 1024;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly string _dataRoot;
    private readonly TimeProvider _time;

    public SkillCatalogCache(string dataRoot, TimeProvider? time = null)
    {
        _dataRoot = dataRoot;
        // Falls back to the system clock when no TimeProvider is given.
        _time = time ?? TimeProvider.System;
    }

    public DateTimeOffset Now => _time.GetUtcNow();

    public CatalogCacheEntry<T>? Read<T>(string source)
    {
        // An invalid name returns a miss before any path is built, so the source never reaches the
        // file system.
        if (!IsValidSource(source)) return null;
        try
        {
            var path = DataRootLayout.CatalogSource(_dataRoot, source);
            var file = new FileInfo(path);
            // The size check runs before reading, so an oversize file is never loaded into memory.
            if (!file.Exists || file.Length > MaxBytes) return null;
            var envelope = JsonSerializer.Deserialize<Envelope<T>>(File.ReadAllBytes(path), Json);
            // A file with a different Schema or a null Payload is a miss, so a shape change never
            // surfaces a half-read entry.
            return envelope is { Schema: Schema, Payload: not null }
                ? new CatalogCacheEntry<T>(envelope.Payload, envelope.FetchedAt, envelope.ETag)
                : null;
        }
        catch (Exception)
        {
            // Any read or parse failure, including malformed JSON or a file vanishing between the
            // size check and the read, is treated as a cache miss.
            return null;
        }
    }

    public void Write<T>(string source, T payload, string? etag = null)
    {
        // Invalid names are dropped silently, matching Read, which would never find them.
        if (!IsValidSource(source)) return;
        try
        {
            Directory.CreateDirectory(DataRootLayout.Catalog(_dataRoot));
            // FetchedAt is stamped here from the injected clock, not taken from the caller.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(new Envelope<T>(Schema, Now, etag, payload), Json);
            // Don't replace a good cache with one we would refuse to read back (also bounds a hostile
            // reply's disk write — the caller only ever passes its own deserialized result).
            if (bytes.Length > MaxBytes) return;
            DiagnosticsJson.WriteReplacing(DataRootLayout.CatalogSource(_dataRoot, source), bytes);
        }
        catch (Exception)
        {
            // A failed cache write must never fail the discovery read that produced the reply.
        }
    }

    /// <summary>Source names are ASCII by construction; this bounds the Data-relative leaf name.</summary>
    public static bool IsValidSource(string source) => SourcePattern().IsMatch(source);

    /// <summary>
    /// At most 81 characters, starting with a lowercase letter or digit, so the leaf name can never
    /// begin with a dot.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9.-]{0,80}$", RegexOptions.CultureInvariant)]
    private static partial Regex SourcePattern();

    private sealed record Envelope<T>(int Schema, DateTimeOffset FetchedAt, string? ETag, T Payload);
}
