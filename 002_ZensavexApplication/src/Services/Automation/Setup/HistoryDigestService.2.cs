using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Security;
using Zensavex.Application.Dto;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>What the digest found, what it read, and what it could not read — the three are never conflated.</summary>
/// <remarks>
/// <b>Sources are recorded whether or not a prompt came out of them.</b> "No prompt found" must never read as "nothing read": a
/// reader that ran and found no prompt in the window is evidence the window is empty, and collapsing it
/// into "reader missing" would let a genuinely quiet history pass for an unreadable one.
/// </remarks>
/// <param name="Digest">What the model is shown — the prose and the window it covers.</param>
/// <param name="SourcesRead">The sources a reader ran against, which is different from SourcesMissing.</param>
/// <param name="SourcesMissing">The sources that could not be read, with why — shown to the person, never asserted as fact.</param>
/// <param name="Truncated">A reader hit a cap somewhere; the digest says so.</param>
/// <param name="PromptsRead">How many prompts the reader produced altogether, before the window was applied.</param>
/// <param name="PromptsUsed">The prompts the digest was actually built from.</param>
/// <param name="WindowWidened">The window was widened because the recent one held too little to learn from, and the widening is disclosed.</param>
public sealed record HistoryDigestOutcome(
    HistoryDigest Digest,
    ImmutableArray<string> SourcesRead,
    ImmutableArray<string> SourcesMissing,
    bool Truncated,
    int PromptsRead,
    int PromptsUsed,
    bool WindowWidened);

/// <summary>
/// <para>
/// Turns the user's work history into a <see cref="HistoryDigest"/> — what they have been doing, clustered by what repeated.
/// </para>
/// <para>
/// <see cref="BuildAsync"/> reads Zensavex's own state (the Claude profiles and the registered repositories) through a scope of its own,
/// leaves out prompts recorded under Zensavex's own data root, and reports which sources were read and which could not be.
/// </para>
/// </summary>
public sealed class HistoryDigestService : IHistoryDigestService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly IAutomationPaths _paths;
    private readonly TimeProvider _time;
    private readonly IAgentHistoryReader? _reader;
    private readonly ILogger _logger;
    private readonly TimeZoneInfo _zone;
    private readonly string? _home;
    private readonly Func<string, string, GitRootInfo?> _probe;

    public HistoryDigestService(IServiceScopeFactory scopes, IAutomationPaths paths, TimeProvider time, IAgentHistoryReader reader, ILogger<HistoryDigestService>? logger = null) : this(scopes, paths, time, reader, logger, TimeZoneInfo.Local, HomeDirectory(), HistoryGitProbe.Probe) { }

    /// <summary>
    /// The zone, home folder and probe are passed in so a caller can fix them; the public
    /// constructor takes the local zone, the user profile folder and the filesystem probe.
    /// </summary>
    internal HistoryDigestService(IServiceScopeFactory scopes, IAutomationPaths paths, TimeProvider time, IAgentHistoryReader reader, ILogger? logger, TimeZoneInfo zone, string? homeDirectory, Func<string, string, GitRootInfo?> probe)
    {
        _scopes = scopes ?? throw new ArgumentNullException(nameof(scopes));
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        // Unlike the other dependencies the reader is not null-checked, because a missing reader
        // is reported in the outcome rather than thrown.
        _reader = reader;
        _logger = logger ?? NullLogger.Instance;
        _zone = zone ?? throw new ArgumentNullException(nameof(zone));
        _home = homeDirectory;
        _probe = probe ?? throw new ArgumentNullException(nameof(probe));
    }

    public async Task<HistoryDigestOutcome> BuildAsync(HistoryDigestBudget budget, CancellationToken cancellationToken)
    {
        // A null budget falls back to the default rather than failing the build.
        budget ??= HistoryDigestBudget.Default;

        // No reader was given. That must be distinguishable from "a reader ran and found nothing", because an empty window
        // reads as a quiet history when what happened is that the history was never looked at.
        if (_reader is null)
        {
            // The empty build still goes through the builder, so the digest has the same shape as
            // one built from prompts.
            return new HistoryDigestOutcome(
                HistoryDigestBuilder.Build([], _ => null, budget, _zone, _home),
                ImmutableArray<string>.Empty,
                ImmutableCollectionsMarshal.AsImmutableArray(new[] { NoReader }),
                false, 0, 0, false);
        }

        // Zensavex's own state first, in a scope of its own: the reader and the project shaping below both use it.
        var (profileDirectories, repositories) = await ReadZensavexStateAsync(cancellationToken).ConfigureAwait(false);

        var read = await _reader.ReadAsync(new HistoryReadRequest(profileDirectories), cancellationToken).ConfigureAwait(false);

        // Prompts recorded under Zensavex's own data root are not project work.
        var own = read.Prompts.Where(p => !IsZensavexOwn(p.ProjectPath)).ToList();

        // The window over every prompt read, but only when that window leaves something to learn from: when it holds fewer than
        // MinPromptsInWindow prompts and older ones exist, it widens to all of them, and `WindowWidened` discloses that.
        var since = _time.GetUtcNow() - Window;
        // The cutoff is inclusive: a prompt stamped exactly 180 days ago still counts as recent.
        var inWindow = own.Where(p => p.At >= since).ToList();
        // Widening needs both conditions: with 150 prompts in the window and 150 read in total
        // there is nothing older to add, so the window stays as it is.
        var widened = inWindow.Count < MinPromptsInWindow && own.Count > inWindow.Count;
        var chosen = widened ? own : inWindow;

        // The null-forgiving operator only silences the compiler; when no home folder is known the
        // probe is given a null stop and climbs without one.
        var projects = new HistoryProjects(_paths.RepositoriesRoot, repositories, _home, path => _probe(path, _home!));

        // The build is CPU work with no await point inside it; run it on the thread pool so a request-scoped caller is not stalled.
        var digest = await Task.Run(() => HistoryDigestBuilder.Build(chosen, p => projects.Resolve(p.ProjectPath, p.RepositoryUrl), budget, _zone, _home), cancellationToken)
            .ConfigureAwait(false);

        // Logs both the chosen count and the total read, so a widened or filtered run shows up in
        // the numbers.
        _logger.LogInformation("History digest built: {Prompts} of {Read} prompts, {Clusters} repeated requests, {Chars} characters", chosen.Count, read.Prompts.Length, digest.Model.Clusters.Length, digest.Text.Length);

        return new HistoryDigestOutcome(digest, read.SourcesRead, read.SourcesMissing, read.Truncated, read.Prompts.Length, chosen.Count, widened);
    }

    /// <summary>
    /// Every Claude Code profile this install can see, and every repository it manages.
    /// </summary>
    /// <remarks>
    /// Either list that cannot be read is logged and left empty, so the digest still comes out.
    /// </remarks>
    private async Task<(IReadOnlyList<string> Profiles, IReadOnlyList<RepositoryListItem> Repositories)> ReadZensavexStateAsync(CancellationToken ct)
    {
        IReadOnlyList<string> profiles = [];
        IReadOnlyList<RepositoryListItem> repositories = [];

        // The scope is disposed when this method returns, so nothing taken from it may be kept
        // past the call.
        using var scope = _scopes.CreateScope();

        try
        {
            if (scope.ServiceProvider.GetService<IClaudeProfileService>() is { } profileService)
            {
                var listed = await profileService.ListAsync(ct).ConfigureAwait(false);
                // Blank entries are dropped and the rest trimmed before de-duplicating, so two
                // profiles naming one folder are read once.
                profiles = [.. listed.Select(p => p.ConfigDirectory).Where(d => !string.IsNullOrWhiteSpace(d)).Select(d => d.Trim()).Distinct(RepositoryHelpers.PathComparer)];
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Cancellation is let through so a cancelled build stops; any other failure leaves
            // this list empty and the build goes on.
            _logger.LogWarning(e, "History digest: the Claude profiles could not be listed; reading the default history only");
        }

        try
        {
            if (scope.ServiceProvider.GetService<IRepoService>() is { } repos)
                repositories = await repos.ListRepositoriesAsync(ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _logger.LogWarning(e, "History digest: the repositories could not be listed; workspace folders are named by path");
        }

        return (profiles, repositories);
    }

    /// <summary>True for anything under Zensavex's own data root — its app state is not project work.</summary>
    private bool IsZensavexOwn(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var root = Path.TrimEndingDirectorySeparator(_paths.Root);
        var candidate = Path.TrimEndingDirectorySeparator(path.Trim());
        // Windows and macOS file systems are usually case-insensitive, so paths there are compared
        // ignoring case.
        var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        // The separator check after the prefix keeps a sibling such as a folder named the root
        // plus "x" from counting as inside it.
        return string.Equals(candidate, root, comparison)
            || (candidate.Length > root.Length && candidate.StartsWith(root, comparison) && candidate[root.Length] is '/' or '\\');
    }

    /// <remarks>Null when no profile folder is known; the digest then goes on without one.</remarks>
    private static string? HomeDirectory()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return string.IsNullOrWhiteSpace(home) ? null : home;
    }

    /// <summary>
    /// The fewest in-window prompts worth learning from before older ones are let in.
    /// </summary>
    public const int MinPromptsInWindow = 200;

    /// <summary>Shown in place of the sources that would otherwise be read, when no reader is registered — said plainly rather than inferred from the absence of prompts.</summary>
    public const string NoReader = "(this host reads no agent history)";

    /// <summary>180 days — how far back a prompt counts as recent.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromDays(180);
}

/// <summary>
/// <para>
/// The git root a session path points at, and the remote <c>origin</c> URL where one is configured.
/// </para>
/// <para>
/// Value-equal, so two prompts resolved to the same repository compare equal.
/// </para>
/// </summary>
/// <param name="Root">The repository root.</param>
/// <param name="OriginUrl">The raw remote <c>origin</c> URL — null when the repository's <c>config</c> has none.</param>
public sealed record GitRootInfo(string Root, string? OriginUrl);
