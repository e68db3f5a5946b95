/*
 * Builds a digest of agent prompt history and reports which history sources were read, which were
 * missing, and which Claude profiles contributed. BuildAsync first reads the host's profiles,
 * default profile name and repositories through a fresh service scope. It then opens a snapshot
 * from the history reader and aggregates it on a thread-pool thread. If the snapshot signals that
 * its sources changed mid-read, the snapshot is reopened, for up to three attempts in all.
 * Aggregation gives HistoryDigestBuilder a pass function that drops prompts under the
 * application's own root, counts read and used prompts, and records contributing config
 * directories, which are afterwards mapped back to profile names.
 */
using System.Collections.Immutable;

using Zensavex.Application.Dto;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Zensavex.Application.Services.Automation.Setup;

public sealed class HistoryDigestService : IHistoryDigestService
{
    /// <summary>
    /// Reported as the only missing source when no history reader is registered.
    /// </summary>
    public const string NoReader = "(this host reads no agent history)";

    private readonly IServiceScopeFactory _scopes;
    private readonly IAutomationPaths _paths;
    private readonly IAgentHistoryReader? _reader;
    private readonly ILogger _logger;
    private readonly TimeZoneInfo _zone;
    private readonly string? _home;
    /// <summary>
    /// Takes a project path and the home directory as the upward stop point, and returns the
    /// enclosing git root or null.
    /// </summary>
    private readonly Func<string, string, GitRootInfo?> _probe;

    public HistoryDigestService(
        IServiceScopeFactory scopes,
        IAutomationPaths paths,
        TimeProvider time,
        IAgentHistoryReader? reader,
        ILogger<HistoryDigestService>? logger = null)
        : this(scopes, paths, time, reader, logger, TimeZoneInfo.Local, HomeDirectory(), HistoryGitProbe.Probe)
    {
    }

    /// <summary>
    /// Lets the time zone, home directory and git probe be substituted; the public constructor
    /// supplies the local zone, the user profile folder and HistoryGitProbe.Probe.
    /// </summary>
    internal HistoryDigestService(
        IServiceScopeFactory scopes,
        IAutomationPaths paths,
        TimeProvider time,
        IAgentHistoryReader? reader,
        ILogger? logger,
        TimeZoneInfo zone,
        string? homeDirectory,
        Func<string, string, GitRootInfo?> probe)
    {
        _scopes = scopes ?? throw new ArgumentNullException(nameof(scopes));
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        ArgumentNullException.ThrowIfNull(time);
        _reader = reader;
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        _zone = zone ?? throw new ArgumentNullException(nameof(zone));
        _home = homeDirectory;
        _probe = probe ?? throw new ArgumentNullException(nameof(probe));
    }

    public Task<HistoryDigestOutcome> BuildAsync(HistoryDigestBudget? budget, CancellationToken cancellationToken)
        => BuildAsync(budget, cancellationToken, progress: null);

    public async Task<HistoryDigestOutcome> BuildAsync(
        HistoryDigestBudget? budget,
        CancellationToken cancellationToken,
        Action<HistoryDigestFacts>? progress)
    {
        budget ??= HistoryDigestBudget.Default;

        if (_reader is null)
        {
            // Even without a reader the builder runs over an empty sequence, so callers still get
            // a well-formed empty digest; the resolver maps every prompt to null.
            var noReader = HistoryDigestBuilder.Build(
                [], static _ => null, budget, _zone, _home);
            // No sources read, NoReader as the single missing entry, not partial, zero prompts
            // read and used, and a default profile-name array.
            return new HistoryDigestOutcome(noReader, [], [NoReader], false, 0, 0, false, default);
        }

        // Read once before the retry loop, so every attempt shares the same profile and repository
        // lists.
        ZensavexState state = await ReadZensavexStateAsync(cancellationToken).ConfigureAwait(false);

        var request = new HistoryReadRequest(state.ProfileDirectories);

        const int MaxAttempts = 3;
        // On attempts 0 and 1 the filter catches HistorySourceChangedException and loops to
        // reopen; on attempt 2 it no longer matches and the exception propagates. Any other
        // exception ends the loop at once.
        for (var attempt = 0; ; attempt++)
        {
            HistoryReadSnapshot snapshot =
                await _reader.OpenAsync(request, cancellationToken).ConfigureAwait(false);

            try
            {
                // Aggregation enumerates history synchronously, so it is moved off the caller's
                // thread; passing the token keeps it from starting if cancellation was already
                // requested.
                return await Task.Run(
                    () => Aggregate(snapshot, state, budget, cancellationToken, progress),
                    cancellationToken).ConfigureAwait(false);
            }
            catch (HistorySourceChangedException) when (attempt < MaxAttempts - 1)
            {
                _logger.LogInformation("History changed during discovery; rebuilding its summary");
            }
        }
    }

    private HistoryDigestOutcome Aggregate(
        HistoryReadSnapshot snapshot,
        ZensavexState state,
        HistoryDigestBudget budget,
        CancellationToken ct,
        Action<HistoryDigestFacts>? progress)
    {
        // If _home is null the probe receives a null stop point, which it treats as no bound, so
        // only its level limit caps the upward walk.
        var projects = new HistoryProjects(
            _paths.RepositoriesRoot,
            state.Repositories,
            _home,
            path => _probe(path, _home!),
            HistoryProjects.DefaultScratchRoots(_paths.StandaloneRoot),
            _paths.StandaloneRoot);

        // Locals captured and mutated by the ReadPass iterator below; their final values come from
        // the last completed pass.
        int read = 0, used = 0, pass = 0;
        HashSet<string> contributed = new(RepositoryHelpers.PathComparer);

        // ReadPass can be enumerated more than once; each enumeration bumps the pass number and
        // resets the counters and contributor set.
        HistoryDigest digest = HistoryDigestBuilder.Build(
            ReadPass,
            p => projects.Resolve(p.ProjectPath, p.RepositoryUrl),
            budget, _zone, _home, ct);

        IEnumerable<HistoryPrompt> ReadPass()
        {
            pass++;
            read = used = 0;
            contributed.Clear();
            foreach (HistoryPrompt p in snapshot.ReadPass(ct))
            {
                read++;
                // Progress fires on the first prompt and then every 2048th, for example at 1, 2048
                // and 4096, carrying only the read count, pass number and coverage flag.
                if (progress is not null && (read == 1 || read % 2048 == 0))
                {
                    progress(new HistoryDigestFacts(read, 0, 0, null, null, [], default, 0)
                    {
                        ReadingPass = pass,
                        PartialCoverage = state.ProfilesUnavailable
                            || !snapshot.SourcesMissing.IsEmpty || snapshot.SkippedLines,
                    });
                }

                // Prompts from inside the application's own root count as read but never reach the
                // digest.
                if (IsZensavexOwn(p.ProjectPath)) continue;
                used++;
                // A missing or blank config directory is recorded as the empty key, which stands
                // for the default profile.
                if (p.Source == "claude" && HistoryDigestBuilder.IsCounted(p))
                {
                    contributed.Add(DirectoryKey(p.ClaudeConfigDirectory) ?? "");
                }
                yield return p;
            }
        }

        var profileNames = ImmutableArray.CreateBuilder<string>();
        // The empty key is matched first, so the default profile's name leads the list. Each key
        // is removed when matched, so two profiles sharing one directory name it only once, under
        // the first.
        if (state.Profiles.Count > 0)
        {
            if (contributed.Remove(""))
                profileNames.Add(state.DefaultProfileName);

            foreach (ClaudeProfile profile in state.Profiles)
            {
                string? key = DirectoryKey(profile.ConfigDirectory);
                if (key is not null && contributed.Remove(key))
                    profileNames.Add(profile.Name);
            }
        }

        // Coverage is partial if profile listing failed, the builder reported gaps, lines were
        // skipped, or any source was missing.
        bool partial = state.ProfilesUnavailable || digest.PartialCoverage
            || snapshot.SkippedLines || !snapshot.SourcesMissing.IsEmpty;

        digest = digest with { PartialCoverage = partial };

        _logger.LogInformation(
            "History digest built from {Prompts} prompts, {Clusters} repeated requests, {Chars} characters",
            digest.Model.Totals.Prompts, digest.Model.Clusters.Length, digest.Text.Length);

        // Only the two known history paths are shown verbatim; any other label becomes generic
        // text.
        static string DisplaySource(string label)
            => label is "~/.claude/history.jsonl" or "~/.codex/history.jsonl" ? label : "agent history file";

        return new HistoryDigestOutcome(
            digest,
            [.. snapshot.SourcesRead.Select(DisplaySource)],
            [.. snapshot.SourcesMissing.Select(DisplaySource)],
            partial, read, used,
            false, profileNames.ToImmutable());
    }

    /// <summary>
    /// Trimmed, trailing-separator-stripped form of a config directory, or null when unknown. Keys
    /// ZENSAVEX's profiles with the same string the log records, so comparison is by value.
    /// </summary>
    private static string? DirectoryKey(string? directory)
        => string.IsNullOrWhiteSpace(directory) ? null : Path.TrimEndingDirectorySeparator(directory.Trim());

    /// <summary>
    /// ZENSAVEX's source of truth, read fresh at the start of each discovery.
    ///
    /// Each list is read independently, so a failure in one leaves the others usable.
    /// </summary>
    private async Task<ZensavexState> ReadZensavexStateAsync(CancellationToken ct)
    {
        IReadOnlyList<ClaudeProfile> profiles = [];
        string defaultName = "Default";
        bool profilesUnavailable = false;
        IReadOnlyList<RepositoryListItem> repositories = [];

        using IServiceScope scope = _scopes.CreateScope();

        // Held outside the first try so the default-name lookup reuses the same service.
        IClaudeProfileService? profileService = null;
        try
        {
            // When the service is not registered, the profile list stays empty.
            profileService = scope.ServiceProvider.GetService<IClaudeProfileService>();
            if (profileService is not null)
                profiles = await profileService.ListAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Only a profile-listing failure marks coverage as partial; failures in the later
            // lookups just log and keep their defaults. Cancellation is excluded from every catch
            // so it propagates.
            profilesUnavailable = true;
            _logger.LogWarning("History digest: Claude profiles could not be listed ({Kind})", ex.GetType().Name);
        }

        try
        {
            // With no profiles the label stays "Default".
            if (profileService is not null && profiles.Count > 0)
                defaultName = (await profileService.GetDefaultAsync(ct).ConfigureAwait(false)).Name;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning("History digest: default profile label unavailable ({Kind})", ex.GetType().Name);
        }

        try
        {
            IRepoService? repos = scope.ServiceProvider.GetService<IRepoService>();
            if (repos is not null)
                repositories = await repos.ListRepositoriesAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning("History digest: repository list unavailable ({Kind})", ex.GetType().Name);
        }

        return new ZensavexState(profiles, defaultName, repositories, profilesUnavailable);
    }

    /// <summary>
    /// ProfileDirectories is computed once at construction: blank directories are dropped, the rest
    /// trimmed and de-duplicated with the path comparer.
    /// </summary>
    private sealed record ZensavexState(
        IReadOnlyList<ClaudeProfile> Profiles,
        string DefaultProfileName,
        IReadOnlyList<RepositoryListItem> Repositories,
        bool ProfilesUnavailable)
    {
        /// <summary>Distinct trimmed config directories, for the same key on reader and resolver.</summary>
        public IReadOnlyList<string> ProfileDirectories { get; } = Profiles
            .Select(p => p.ConfigDirectory)
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .Select(d => d.Trim())
            .Distinct(RepositoryHelpers.PathComparer)
            .ToList();
    }

    /// <summary>
    /// True for the root itself or any path below it. With root "/data/zx", "/data/zx/work"
    /// matches, but "/data/zxx" fails the separator check. Comparison ignores case on Windows and
    /// macOS.
    /// </summary>
    private bool IsZensavexOwn(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var root = Path.TrimEndingDirectorySeparator(_paths.Root);
        var candidate = Path.TrimEndingDirectorySeparator(path.Trim());
        var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        return string.Equals(candidate, root, comparison)
            || (candidate.Length > root.Length
                && candidate.StartsWith(root, comparison)
                && (candidate[root.Length] is '/' or '\\'));
    }

    /// <summary>
    /// Null when the platform reports no usable user profile folder.
    /// </summary>
    private static string? HomeDirectory()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return string.IsNullOrWhiteSpace(home) ? null : home;
    }
}
