namespace Zensavex.App.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using Zensavex.Application.Services;

/// <summary>
/// The models OpenCode reports as signed in: one provider-prefixed
/// <c>provider/model</c> id per entry, exactly as
/// <c>opencode models</c> prints them.
/// </summary>
public sealed record OpenCodeCatalog(IReadOnlyList<string> Models)
{
    /// <summary>The catalog used when OpenCode isn't installed or nothing is signed in.</summary>
    public static OpenCodeCatalog Empty { get; } = new([]);
}

/// <summary>
/// Reader for OpenCode's signed-in catalog. The fetch is a single
/// <c>opencode models</c> shell-out; <see cref="LoadAsync"/> shares the
/// first attempt with every caller and later calls return the cached result.
/// A machine without OpenCode, or a failed fetch, yields null.
/// </summary>
public sealed class OpenCodeCatalogReader
{
    /// <summary>Characters of stdout to read before reaping the process; real output is tens of lines.</summary>
    internal const int MaxStdOutChars = 512 * 1024;

    /// <summary>
    /// Bounds the whole "opencode models" run; a CLI that hangs yields a null catalog after 20
    /// seconds rather than blocking pickers.
    /// </summary>
    internal static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// The <c>opencode models</c> output shape: a non-empty provider id, a
    /// <c>/</c>, and a whitespace-free model id.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex ModelLinePattern = new(
        @"^[A-Za-z0-9._-]+/\S+$",
        System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private readonly Func<string?> _locate;
    private readonly AgentCliRun _run;
    private readonly Lazy<Task<OpenCodeCatalog?>> _load;

    /// <summary>
    /// Production constructor: real CLI resolution and a 20-second bounded
    /// <c>opencode models</c> invocation.
    /// </summary>
    public OpenCodeCatalogReader()
        : this(null, null)
    {
    }

    /// <summary>
    /// Lets callers inject a CLI resolver and runner; null falls back to the
    /// real <c>opencode</c> lookup and runner.
    /// </summary>
    public OpenCodeCatalogReader(Func<string?>? locate, AgentCliRun? run)
    {
        _locate = locate ?? (() => AgentCliLocator.Locate("opencode"));
        _run = run ?? ((cli, args, ct) => AgentCliRunner.RunAsync(cli, args, Timeout, MaxStdOutChars, ct));
        // ExecutionAndPublication runs LoadCoreAsync once even under concurrent first calls, and
        // the resulting Task is cached, so a null result is never retried for this reader's
        // lifetime.
        _load = new Lazy<Task<OpenCodeCatalog?>>(LoadCoreAsync, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>
    /// The catalog from the cached load. The first call starts it;
    /// <paramref name="cancellationToken"/> only abandons this caller's wait.
    /// </summary>
    public Task<OpenCodeCatalog?> LoadAsync(CancellationToken cancellationToken = default)
        => _load.Value.WaitAsync(cancellationToken);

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
            return null;
        try
        {
            // CancellationToken.None because the shared load must not be cancelled by whichever
            // caller happened to start it; each caller cancels only its own wait.
            var result = await _run(cli!, ["models"], CancellationToken.None).ConfigureAwait(false);
            var models = ParseModels(result.StdOut);
            // An empty parse is reported as null, the same as a missing CLI, so callers see one
            // "nothing available" case.
            return models.Count > 0 ? new OpenCodeCatalog(models) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The validated model ids in <c>opencode models</c> output, in printed
    /// order, deduplicated. Lines that aren't provider/model ids are skipped.
    /// </summary>
    internal static IReadOnlyList<string> ParseModels(string? stdout)
    {
        if (string.IsNullOrEmpty(stdout))
            return [];

        var models = new List<string>();
        // Splitting on '\n' plus the Trim below also handles CRLF output, since the trailing '\r'
        // is trimmed.
        foreach (var raw in stdout.Split('\n'))
        {
            var line = raw.Trim();
            // The list lookup makes parsing quadratic, which stays small for tens of lines; the
            // first occurrence keeps its printed position.
            if (ModelLinePattern.IsMatch(line) && AiHarness.IsValidModelId(line)
                && !models.Contains(line, StringComparer.Ordinal))
                models.Add(line);
        }

        return models;
    }

}

/// <summary>
/// Composes the OpenCode model picker's rows: the auto row
/// (<see cref="AutoRow"/>), then one headline row per signed-in
/// <c>provider/model</c> id, and the agent picker's rows.
/// </summary>
public static class OpenCodeModels
{
    /// <summary>
    /// The auto row: an empty choice, so OpenCode picks the model itself.
    /// </summary>
    public static AiModelOption AutoRow { get; } = new(
        string.Empty,
        "Auto",
        "OpenCode picks: your last model, else the provider's default",
        AiModelTier.Headline);

    /// <summary>
    /// The dialog's model rows: <see cref="AutoRow"/> first, then one
    /// headline row per catalog entry labeled by its model id with the
    /// provider as the secondary line. A selected choice outside the catalog
    /// is appended as its own row so it stays visible.
    /// </summary>
    public static IReadOnlyList<AiModelOption> Rows(OpenCodeCatalog? catalog, AiModelOption? selected)
    {
        var rows = new List<AiModelOption> { AutoRow };
        foreach (var id in (catalog ?? OpenCodeCatalog.Empty).Models)
        {
            var slash = id.IndexOf('/');
            // "openai/gpt-4" becomes label "gpt-4" with secondary "openai"; an id with no slash, a
            // leading slash or a trailing slash keeps the whole id as its label.
            rows.Add(slash > 0 && slash < id.Length - 1
                ? new AiModelOption(id, id[(slash + 1)..], id[..slash], AiModelTier.Headline)
                : new AiModelOption(id, id, string.Empty, AiModelTier.Headline));
        }
        // Contains relies on AiModelOption equality; header and action rows are never appended
        // even if selected.
        if (selected is not null && !selected.IsHeader && !selected.IsAction && !rows.Contains(selected))
            rows.Add(selected);

        return rows;
    }

    /// <summary>
    /// The built-in OpenCode agents, with a selected agent that isn't among
    /// them appended as its own row.
    /// </summary>
    public static IReadOnlyList<AiOpenCodeAgentOption> AgentRows(AiOpenCodeAgentOption? selected)
    {
        var rows = AiHarness.OpenCodeAgents.ToList();
        // Agents are matched by Id alone, so a selected agent whose other fields differ from a
        // built-in one is not added twice.
        if (selected is not null && !rows.Any(r => string.Equals(r.Id, selected.Id, StringComparison.Ordinal)))
            rows.Add(selected);

        return rows;
    }
}
