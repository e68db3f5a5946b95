/*
 * Reads the model list printed by the opencode CLI's models command into a catalog record. The
 * reader locates the CLI and runs it at most once through a Lazy, so every LoadAsync caller shares
 * one task. It parses stdout line by line, keeping lines that fit the provider/model shape, pass
 * the model id check and have not been seen before. Failures and empty results come back as null
 * rather than as an empty catalog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Zensavex.Application.Services;

/// <summary>
/// Live catalog from <c>opencode models</c> stdout. Entries are the model lines
/// that match the provider/model shape and pass AiHarness's model id check.
/// </summary>
public sealed record OpenCodeCatalog(IReadOnlyList<string> Models)
{
    public static OpenCodeCatalog Empty { get; } = new([]);
}

/// <summary>
/// Catalog reader. The CLI is queried once; empty stdout, a missing CLI or any
/// failure of the run resolves to null.
/// </summary>
public sealed class OpenCodeCatalogReader
{
    internal static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
    internal const int MaxStdOutChars = 512 * 1024;
    private static readonly Regex ModelLinePattern = new(
        @"^[A-Za-z0-9._-]+/\S+$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly Func<string?> _locate;
    private readonly AgentCliRun _run;
    private readonly Lazy<Task<OpenCodeCatalog?>> _load;

    public OpenCodeCatalogReader()
        : this(null, null)
    {
    }

    public OpenCodeCatalogReader(Func<string?>? locate, AgentCliRun? run)
    {
        _locate = locate ?? (() => AgentCliLocator.Locate("opencode"));
        _run = run ?? ((cli, args, ct) => AgentCliRunner.RunAsync(cli, args, Timeout, MaxStdOutChars, ct));
        // ExecutionAndPublication lets only one run start, even when callers race. A null result
        // is cached as well, so this reader never retries.
        _load = new Lazy<Task<OpenCodeCatalog?>>(LoadCoreAsync, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>
    /// The token only abandons this caller's wait. The shared run keeps going.
    /// </summary>
    public Task<OpenCodeCatalog?> LoadAsync(CancellationToken cancellationToken = default) =>
        _load.Value.WaitAsync(cancellationToken);

    private async Task<OpenCodeCatalog?> LoadCoreAsync()
    {
        string? cli;
        try
        {
            cli = _locate();
        }
        catch (Exception)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(cli))
        {
            return null;
        }

        try
        {
            // CancellationToken.None is used because one caller's cancellation must not cut short
            // a run that other callers share.
            var result = await _run(cli, ["models"], CancellationToken.None).ConfigureAwait(false);
            var models = ParseModels(result.StdOut);
            return models.Count > 0 ? new OpenCodeCatalog(models) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    internal static IReadOnlyList<string> ParseModels(string? stdout)
    {
        if (string.IsNullOrEmpty(stdout))
        {
            return [];
        }

        var models = new List<string>();
        // Splitting on '\n' and then trimming also strips the '\r' from CRLF output.
        // "provider/model-x" is kept, while "a/b c" is dropped by the pattern.
        foreach (var rawLine in stdout.Split('\n'))
        {
            var line = rawLine.Trim();
            if (!ModelLinePattern.IsMatch(line)
                || !AiHarness.IsValidModelId(line)
                || models.Contains(line, StringComparer.Ordinal))
            {
                continue;
            }

            models.Add(line);
        }

        return models;
    }
}
