using System.Text.Json;
using System.Text.Json.Serialization;
using Zensavex.Application.Services.Diagnostics.Scrubbing;
using Zensavex.Domain;
using Zensavex.Domain.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services.Diagnostics;

/// <summary>
/// The per-machine literal inventory, and the one supported way to add literals to the report scrubber.
/// </summary>
public static class ScrubLiteralCache
{
    /// <summary>
    /// A reader accepts only this exact value; any change to the document shape must raise it, and
    /// older files are then read as no cache.
    /// </summary>
    public const int Schema = 1;

    /// <summary>Far above any real inventory; a file this large is tampering, and reading it whole is
    /// the denial this guard exists to refuse.</summary>
    private const long MaxFileBytes = 64L * 1024 * 1024;

    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Rewrites the inventory. Swallows its own failure and returns <c>false</c>: the caller must
    /// complete regardless of whether the inventory could be written.
    /// </summary>
    public static bool TryWrite(string dataRoot, IEnumerable<ScrubLiteral> literals, string channel, DateTimeOffset utc)
    {
        try
        {
            // The written time is normalised to UTC so the stored stamp does not depend on the
            // writing machine's offset.
            var document = new CacheDocument
            {
                Schema = Schema,
                WrittenUtc = utc.ToUniversalTime(),
                Channel = channel,
                Literals = literals
                    .Where(literal => !string.IsNullOrWhiteSpace(literal.Value))
                    .Select(literal => new CacheEntry { V = literal.Value, K = literal.Kind.ToString() })
                    // The same value can arrive from several sources; one entry per value and kind,
                    // while the same value under different kinds is kept under each.
                    .DistinctBy(entry => (entry.V, entry.K))
                    .ToList(),
            };
            // The directory is created first since the data root may not yet contain it on a fresh
            // machine.
            var path = DataRootLayout.ScrubLiteralCache(dataRoot);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The write is done by replacement rather than in place, through DiagnosticsJson.
            DiagnosticsJson.WriteReplacing(path, JsonSerializer.SerializeToUtf8Bytes(document, Options));
            return true;
        }
        catch
        {
            // All exceptions are caught, including serialization and permission errors, so the
            // caller only ever sees false.
            return false;
        }
    }

    /// <summary>
    /// Every failure reads as "no cache", never a throw: the cache is an enrichment and must not be able
    /// to break report composition.
    /// </summary>
    public static CachedLiterals? TryRead(string dataRoot)
    {
        try
        {
            var path = DataRootLayout.ScrubLiteralCache(dataRoot);
            if (!File.Exists(path) || new FileInfo(path).Length > MaxFileBytes)
            {
                // Larger than any real inventory: a larger file is tampering or corruption, and the
                // cache is an enrichment that must never become a denial by being read whole.
                return null;
            }

            // The length check above bounds this whole-file read to MaxFileBytes.
            var document = JsonSerializer.Deserialize<CacheDocument>(File.ReadAllBytes(path), Options);
            if (document is null || document.Schema != Schema)
            {
                return null;
            }

            var literals = new List<ScrubLiteral>();
            // A document whose literals array is absent reads as empty rather than throwing.
            foreach (var entry in document.Literals ?? [])
            {
                // Unknown kinds are skipped rather than guessed at: a literal misfiled as a different
                // kind would sit under the wrong rule.
                if (!string.IsNullOrWhiteSpace(entry.V) && Enum.TryParse<LiteralKind>(entry.K, out var kind))
                {
                    // The value is kept as stored, with the source forced to Cache whatever wrote
                    // it.
                    literals.Add(new ScrubLiteral(entry.V, kind, LiteralSource.Cache));
                }
            }

            // Any channel other than "stable" or "beta", including null, is reported as "unknown"
            // so an edited file cannot inject arbitrary text.
            return new CachedLiterals(literals, document.Channel is "stable" or "beta" ? document.Channel : "unknown", document.WrittenUtc);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Composes the environment's literals with the cached ones on the thread pool, since the work is
    /// file I/O. Cached literals are marked as read from the cache.
    /// </summary>
    public static Task<ReportContext> LoadContextAsync(
        string dataRoot,
        CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            // Environment-only forms first: composing a body must not depend on a filesystem read
            // having succeeded to redact.
            var literals = ScrubContext.FromEnvironment(dataRoot);
            var cached = TryRead(dataRoot);
            // With no usable cache the environment's literals are still returned; only the channel
            // falls back to "unknown".
            return cached is null
                ? new ReportContext(literals, Channel: "unknown", WrittenAppSettingsJson: null)
                : new ReportContext(
                    literals.With(cached.Literals).ReadFrom(LiteralSource.Cache),
                    cached.Channel,
                    WrittenAppSettingsJson: null);
        }, cancellationToken);

    private sealed class CacheDocument
    {
        public int Schema { get; init; }

        public DateTimeOffset WrittenUtc { get; init; }

        public string Channel { get; init; } = null!;

        public List<CacheEntry> Literals { get; init; } = null!;
    }

    private sealed class CacheEntry
    {
        /// <summary>
        /// Short property names keep the file small, since one entry is written for every literal.
        /// </summary>
        public string V { get; init; } = "";

        public string K { get; init; } = "";
    }
}

/// <summary>The cached literals, together with the channel and time they were written under.</summary>
public sealed record CachedLiterals(
    IReadOnlyList<ScrubLiteral> Literals,
    string Channel,
    DateTimeOffset WrittenUtc);

/// <summary>
/// Prunes stale report staging and refreshes the literal inventory once, shortly after startup.
/// </summary>
internal sealed class ScrubLiteralCacheWriter(
    IServiceScopeFactory scopes,
    IAppPaths paths,
    TimeProvider time,
    ILogger<ScrubLiteralCacheWriter> logger) : BackgroundService
{
    internal static readonly TimeSpan StartDelay = TimeSpan.FromSeconds(30);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // The delay uses the injected TimeProvider, so a test clock can skip the wait;
            // cancellation during it ends the service quietly.
            await Task.Delay(StartDelay, time, stoppingToken);
            // Staging is pruned before the refresh, so a failed refresh still leaves stale staging
            // removed.
            ProblemReportService.PruneStaging(paths.DataRoot, time.GetUtcNow(), logger);
            // A scope is created because the context provider is resolved from a scope, while this
            // hosted service lives for the whole process.
            await using var scope = scopes.CreateAsyncScope();
            await scope.ServiceProvider.GetRequiredService<IReportContextProvider>().RefreshCacheAsync(stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // A missed background write costs freshness only.
            logger.LogDebug(exception, "The problem-report literal cache was not refreshed");
        }
    }
}
