using Zensavex.Application.Services;
using Zensavex.App.Services.AgentSessions;
using Zensavex.App.Services.AgentConfig;

namespace Zensavex.App.Services.Skills;

/// <summary>
/// Walks the on-disk skill roots and folds every layer into one deduplicated list. Failures are
/// swallowed, so a scan that breaks part way still returns whatever it found.
/// </summary>
public sealed class SkillDiscoveryService : ISkillDiscoveryService
{
    private const long MaxSkillFileBytes = 1024 * 1024;
    private const string SyncedFolderName = "synced";

    private readonly string _claudeHome;
    private readonly string _codexHome;
    private readonly string _agentsSkillsRoot;
    private readonly string? _openCodeConfigDir;

    public SkillDiscoveryService()
        : this(ClaudePaths.Home, CodexPaths.Home,
               Path.Combine(
                   Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                   ".agents", "skills"),
               OpenCodePaths.ConfigDirectory())
    {
    }

    internal SkillDiscoveryService(string claudeHome, string codexHome, string agentsSkillsRoot,
        string? openCodeConfigDir = null)
    {
        _claudeHome = claudeHome;
        _codexHome = codexHome;
        _agentsSkillsRoot = agentsSkillsRoot;
        _openCodeConfigDir = openCodeConfigDir;
    }

    /// <summary>
    /// <paramref name="claudeProfiles"/> names the Claude Code profile homes to scan IN ADDITION to
    /// <see cref="ClaudePaths.Home"/>. A profile root is its own namespace rather than an overlay of
    /// <c>~/.claude</c>, so skills found there come back tagged with that profile's label and render
    /// separately instead of silently winning or losing a name collision. Roots that resolve to the
    /// same directory as <c>~/.claude</c> (a default or empty profile) are skipped so nothing is
    /// rendered twice.
    /// </summary>
    public Task<SkillScanResult> DiscoverAsync(
        IReadOnlyList<SkillRepoRef> repositories,
        IReadOnlyList<SkillProfileRef>? claudeProfiles = null,
        CancellationToken cancellationToken = default)
        => Task.Run(() => Scan(repositories, claudeProfiles, cancellationToken), cancellationToken);

    private SkillScanResult Scan(
        IReadOnlyList<SkillRepoRef> repositories,
        IReadOnlyList<SkillProfileRef>? claudeProfiles,
        CancellationToken ct)
    {
        var state = new ScanState();
        var extraProfileRoots = new List<(string Root, string Label)>();
        try
        {
            ScanClaudeHome(state, _claudeHome, profileLabel: null, ct);

            var scannedClaudeRoots = new HashSet<string>(SkillPaths.Comparer)
            {
                SkillPaths.Canonicalize(_claudeHome),
            };
            foreach (var profile in claudeProfiles ?? [])
            {
                if (string.IsNullOrWhiteSpace(profile.ConfigDirectory)) continue;
                // Trimmed before canonicalizing so surrounding whitespace cannot make one folder
                // look like two.
                var home = profile.ConfigDirectory.Trim();
                // Two profiles, or a profile pointed at a symlinked alias of ~/.claude, otherwise
                // walk the same tree twice and break the origin/profile split silently.
                if (!scannedClaudeRoots.Add(SkillPaths.Canonicalize(home))) continue;
                extraProfileRoots.Add((home, profile.Label));
                ScanClaudeHome(state, home, profile.Label, ct);
            }

            // ~/.agents/skills is shared with OpenCode; ~/.codex/skills is not.
            AddSkillDirs(state, new RootSpec(
                _agentsSkillsRoot, SkillScope.Personal, SkillOrigin.Harness,
                "codex", ["codex"], OpenCodeSees: true), ct);
            AddSkillDirs(state, new RootSpec(Path.Combine(_codexHome, "skills"),
                SkillScope.Personal, SkillOrigin.Harness, "codex", ["codex"],
                OpenCodeSees: false), ct);
            AddCodexPluginSkills(state, ct);

            if (_openCodeConfigDir is not null)
            {
                foreach (var sub in new[] { "skill", "skills" })
                {
                    AddSkillDirs(state, new RootSpec(
                        Path.Combine(_openCodeConfigDir, sub),
                        SkillScope.Personal, SkillOrigin.Harness, "opencode", [],
                        OpenCodeSees: true), ct);
                }
            }

            foreach (var repo in repositories)
            {
                // Cancellation stops the repository loop early but plugin scanning below still
                // runs, each pass checking the token itself.
                if (ct.IsCancellationRequested) break;
                if (string.IsNullOrWhiteSpace(repo.RootPath)) continue;
                ScanRepository(state, repo, ct);
            }

            // Plugin skills come from Claude's plugin registry, read once for the default home and
            // once for every extra profile home.
            AddPluginSkills(state, _claudeHome, profileLabel: null, repositories, ct);
            foreach (var (root, label) in extraProfileRoots)
            {
                AddPluginSkills(state, root, label, repositories, ct);
            }
        }
        catch (Exception)
        {
            // Whatever was found before the failure is kept.
        }

        // The result is built even after an exception or cancellation, so callers get a partial
        // list plus the harness homes rather than an error.
        return new SkillScanResult(Order(state), HarnessHomes(repositories));
    }

    private void ScanClaudeHome(ScanState state, string home, string? profileLabel, CancellationToken ct)
    {
        // A profile label marks a non-default home, so its entries get the Profile origin and are
        // not offered to OpenCode.
        var repositoryLevel = profileLabel is not null;
        AddSkillDirs(state, new RootSpec(
            Path.Combine(home, "skills"), SkillScope.Personal,
            repositoryLevel ? SkillOrigin.Profile : SkillOrigin.Harness,
            "claude", ["claude"], OpenCodeSees: !repositoryLevel,
            ProfileLabel: profileLabel, WalkSynced: true), ct);
        // Commands are never attributed to OpenCode.
        AddCommandFiles(state, new RootSpec(
            Path.Combine(home, "commands"), SkillScope.Personal,
            repositoryLevel ? SkillOrigin.Profile : SkillOrigin.Harness,
            "claude", ["claude"], OpenCodeSees: false, ProfileLabel: profileLabel), ct);
    }

    private void ScanRepository(ScanState state, SkillRepoRef repo, CancellationToken ct)
    {
        var root = repo.RootPath;

        var claudeSkills = Path.Combine(root, ".claude", "skills");
        AddSkillDirs(state, new RootSpec(
            claudeSkills, SkillScope.Repository, SkillOrigin.RepositoryRegistered,
            "claude", ["claude"], OpenCodeSees: true,
            RepositoryName: repo.DisplayName), ct);
        AddCommandFiles(state, new RootSpec(
            Path.Combine(root, ".claude", "commands"), SkillScope.Repository,
            SkillOrigin.RepositoryRegistered, "claude", ["claude"],
            OpenCodeSees: false, RepositoryName: repo.DisplayName), ct);

        AddSkillDirs(state, new RootSpec(
            Path.Combine(root, ".agents", "skills"), SkillScope.Repository,
            SkillOrigin.RepositoryRegistered, "codex", ["codex"], OpenCodeSees: true,
            RepositoryName: repo.DisplayName), ct);
        AddSkillDirs(state, new RootSpec(
            Path.Combine(root, ".codex", "skills"), SkillScope.Repository,
            SkillOrigin.RepositoryRegistered, "codex", ["codex"], OpenCodeSees: false,
            RepositoryName: repo.DisplayName), ct);

        foreach (var sub in new[] { "skill", "skills" })
        {
            AddSkillDirs(state, new RootSpec(
                Path.Combine(root, ".opencode", sub), SkillScope.Repository,
                SkillOrigin.RepositoryRegistered, "opencode", [],
                OpenCodeSees: true, RepositoryName: repo.DisplayName), ct);
        }

        // Claude can reach a project skill from a subdirectory, but only when the repository root
        // carries no .claude/skills of its own; then the fallback root's skills are listed instead.
        var fallback = repo.ClaudeFallbackRoot;
        // The fallback is skipped when it is the repository root itself, or when the root's
        // .claude/skills exists, even as a dangling link, since PathExists also accepts links.
        if (fallback is not null
            && !SkillPaths.Comparer.Equals(
                SkillPaths.Canonicalize(fallback), SkillPaths.Canonicalize(root))
            && !PathExists(claudeSkills))
        {
            AddSkillDirs(state, new RootSpec(
                Path.Combine(fallback, ".claude", "skills"), SkillScope.Repository,
                SkillOrigin.RepositoryRegistered, "claude", ["claude"], OpenCodeSees: false,
                RepositoryName: repo.DisplayName, IsFallback: true), ct);
        }
    }

    /// <summary>
    /// Render order is harness → scope → name and that is fixed here, not in the model: the list
    /// is rebuilt from these builders on every discovery pass, so a sort deferred to display time
    /// would have to be repeated by every consumer.
    /// </summary>
    private static IReadOnlyList<DiscoveredSkill> Order(ScanState state)
        => state.Skills
            .Select(b => b.Build())
            .OrderBy(s => s.HarnessKind, StringComparer.OrdinalIgnoreCase)
            .ThenBy(s => s.Scope)
            .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    private IReadOnlySet<string> HarnessHomes(IReadOnlyList<SkillRepoRef> repositories)
    {
        var homes = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            // A harness counts as installed when its home folder exists, whether or not any skill
            // was found; failures leave the set as collected so far.
            if (Directory.Exists(_claudeHome)) homes.Add("claude");
            if (Directory.Exists(_codexHome) || Directory.Exists(_agentsSkillsRoot)) homes.Add("codex");
            if ((_openCodeConfigDir is not null && Directory.Exists(_openCodeConfigDir))
                || repositories.Any(r => !string.IsNullOrWhiteSpace(r.RootPath)
                     && Directory.Exists(Path.Combine(r.RootPath, ".opencode"))))
            {
                homes.Add("opencode");
            }
        }
        catch (Exception)
        {
        }

        return homes;
    }

    private void AddSkillDirs(ScanState state, RootSpec spec, CancellationToken ct)
    {
        try
        {
            if (!Directory.Exists(spec.Root)) return;
            var key = SkillPaths.Canonicalize(spec.Root);

            List<EntryBuilder> root;
            // Only profile scans reuse an existing root's entries; a non-profile scan of an
            // already registered root falls through and rescans, relying on ScanState.Add to drop
            // duplicates.
            if (spec.ProfileLabel is not null && state.Roots.TryGetValue(key, out root!))
            {
                // Two profiles sharing one (symlinked) skills root produce two scans of the same
                // directory; attribute every entry in it to both rather than keeping only whichever
                // pass got there first.
                foreach (var prior in root) prior.AddProfileLabel(spec.ProfileLabel);
            }
            else
            {
                // Registration happens before enumeration, so a later profile pass over the same
                // root attaches its label even to entries added after this point in the same scan.
                root = state.RegisterRoot(key);
                foreach (var entry in EnumerateEntries(spec.Root))
                {
                    if (ct.IsCancellationRequested) return;
                    try
                    {
                        AddSkillEntry(state, spec, entry, root, spec.Origin, null, ct);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Registers one directory entry under its parent root, whether or not it ends up as a skill:
    /// an entry that cannot be read is still listed (as Broken or Unreadable) rather than dropped.
    /// </summary>
    private void AddSkillEntry(ScanState state, RootSpec spec, FileSystemInfo info,
        List<EntryBuilder> registered, SkillOrigin origin, HashSet<string>? syncedNames,
        CancellationToken ct)
    {
        var name = info.Name;
        // Hidden entries and anything starting with a dot are never treated as skills.
        if (name.Length == 0 || name[0] == '.') return;

        var path = info.FullName;
        var linkTarget = SkillPaths.TryReadLink(path);
        var kind = ProbeEntry(path, linkTarget);
        // Plain files directly in a skills root are ignored; only directories, or links to
        // directories, can be skills.
        if (kind == EntryKind.NotDirectory) return;

        if (kind is EntryKind.Broken or EntryKind.Denied)
        {
            var state2 = kind == EntryKind.Broken
                ? SkillEntryState.UnreadableBroken : SkillEntryState.UnreadableDenied;
            AddUnreadable(state, spec, origin, path, name, linkTarget, state2, registered);
            return;
        }

        var skillFile = Path.Combine(path, "SKILL.md");
        var (outcome, raw) = ReadSkillFile(skillFile);
        if (outcome == ReadOutcome.Missing)
        {
            // A folder without SKILL.md is not a skill. It is only walked as a sync container when
            // it is named `synced`, sits directly in a root that allows it, and is not itself
            // inside such a walk.
            if (spec.WalkSynced && syncedNames is null && string.Equals(name, SyncedFolderName, StringComparison.Ordinal))
                WalkSynced(state, spec, path, registered, ct);
            return;
        }
        // Oversized SKILL.md files are dropped silently, not listed as unreadable.
        if (outcome == ReadOutcome.TooLarge) return;
        if (outcome == ReadOutcome.Denied)
        {
            AddUnreadable(state, spec, origin, path, name, linkTarget, SkillEntryState.UnreadableDenied, registered);
            return;
        }

        var parsed = SkillFrontmatter.Parse(raw!);
        var displayName = parsed.Name ?? name;
        // Only applies inside a synced walk; seenNames ignores case, so "Foo" and "foo" in two
        // groups count as one, and ordinal group order decides which is kept.
        if (syncedNames is not null && !syncedNames.Add(displayName))
        {
            // The same name under two synced groups is one skill seen twice; the first spelling wins.
            return;
        }

        var entry = new EntryBuilder(path, spec.Root, origin, spec.Harness,
            SeenByFor(spec, hasName: parsed.Name is not null), linkTarget,
            SkillEntryState.Readable, spec.ProfileLabel, spec.RepositoryName, spec.IsFallback);

        // Entries are deduplicated by their resolved path, scoped to the owning root when one is set.
        var canonicalPath = SkillPaths.Canonicalize(path);
        // Without the root prefix, two repositories holding the same plugin path would collapse
        // into one entry; with it, "/repoA|/cache/p/skills/x" and "/repoB|/cache/p/skills/x" stay
        // apart.
        var key = spec.ScopedToRoot is null ? canonicalPath : spec.ScopedToRoot + "|" + canonicalPath;
        state.Add(key, entry, registered, () => new DiscoveredSkill(
            spec.Harness, spec.Scope, displayName, parsed.Description, path, skillFile,
            parsed.Body, spec.RepositoryName, spec.PluginName,
            IsLegacyCommand: false, SupportingFileCount: CountSupportingFiles(path))
        {
            PluginScope = spec.PluginScope,
            PluginVersion = spec.PluginVersion,
            ScopedToRoot = spec.ScopedToRoot,
        }, resolvedPath: canonicalPath);
    }

    private void WalkSynced(ScanState state, RootSpec spec, string syncedDir,
        List<EntryBuilder> registered, CancellationToken ct)
    {
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        IEnumerable<DirectoryInfo> groups;
        try
        {
            // Materialized inside the try so enumeration failures surface here and abort the walk
            // instead of escaping mid-loop.
            groups = new DirectoryInfo(syncedDir).EnumerateDirectories()
                .Where(d => d.Name.Length > 0 && d.Name[0] != '.')
                .OrderBy(d => d.Name, StringComparer.Ordinal)
                .ToList();
        }
        catch (Exception)
        {
            return;
        }

        foreach (var group in groups)
        {
            foreach (var entry in EnumerateEntries(group.FullName))
            {
                if (ct.IsCancellationRequested) return;
                try
                {
                    // Each group becomes the entry's root so RootPath points at the group folder,
                    // while entries still register under the outer root's list.
                    AddSkillEntry(state, spec with { Root = group.FullName }, entry, registered,
                        SkillOrigin.Synced, seenNames, ct);
                }
                catch (Exception)
                {
                }
            }
        }
    }

    /// <summary>
    /// Records an entry Zensavex cannot read. Its condition is carried as state on the entry, not as
    /// a sentinel Name or Description, and it is listed without a description or body.
    /// </summary>
    private static void AddUnreadable(ScanState state, RootSpec spec, SkillOrigin origin, string path,
        string name, string? linkTarget, SkillEntryState entryState, List<EntryBuilder> registered)
    {
        // Keyed by canonical parent plus raw name, not by resolved path, because an unreadable
        // entry has no resolvable target.
        var parent = SkillPaths.Canonicalize(Path.GetDirectoryName(path) ?? spec.Root);
        var key = Path.Combine(parent, name);
        var entry = new EntryBuilder(path, spec.Root, origin, spec.Harness,
            [.. spec.SeenBy], linkTarget, entryState, spec.ProfileLabel, spec.RepositoryName, spec.IsFallback);
        state.Add(key, entry, registered, () => new DiscoveredSkill(
            spec.Harness, spec.Scope, name, null, path, Path.Combine(path, "SKILL.md"),
            string.Empty, spec.RepositoryName, spec.PluginName, IsLegacyCommand: false,
            SupportingFileCount: 0), resolvedPath: null);
    }

    /// <summary>
    /// The harnesses that see a skill read from this root. OpenCode is added for the roots it
    /// shares with the other harnesses, but only when the skill's frontmatter declares a name.
    /// </summary>
    private static List<string> SeenByFor(RootSpec spec, bool hasName)
    {
        var result = spec.SeenBy.ToList();
        // OpenCode is only credited when the frontmatter declares a name; a folder-name fallback
        // does not qualify.
        if (spec.OpenCodeSees && hasName && !result.Contains("opencode"))
        {
            result.Add("opencode");
        }
        return result;
    }

    private static IEnumerable<FileSystemInfo> EnumerateEntries(string root)
        => new DirectoryInfo(root).EnumerateFileSystemInfos()
            .OrderBy(i => i.Name, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Resolves where an entry actually leads, which is the only correct "kind" for a symlink.
    /// A link whose target cannot be resolved, or that fails with an I/O error while being
    /// followed, is reported as broken; an I/O error on a plain entry is reported as denied.
    /// </summary>
    private static EntryKind ProbeEntry(string path, string? linkTarget)
    {
        try
        {
            var subject = path;
            if (linkTarget is not null)
            {
                // Tried as a directory first, then as a file, because ResolveLinkTarget on the
                // wrong type can return null for a valid link.
                var resolved = (FileSystemInfo?)new DirectoryInfo(path).ResolveLinkTarget(true)
                               ?? new FileInfo(path).ResolveLinkTarget(true);
                // A null target after both attempts means the chain does not resolve, so the entry
                // is listed as broken rather than skipped.
                if (resolved is null) return EntryKind.Broken;
                subject = resolved.FullName;
            }
            var attributes = File.GetAttributes(subject);
            return attributes.HasFlag(FileAttributes.Directory) ? EntryKind.Directory : EntryKind.NotDirectory;
        }
        catch (FileNotFoundException) { return EntryKind.Broken; }
        catch (DirectoryNotFoundException) { return EntryKind.Broken; }
        catch (UnauthorizedAccessException) { return EntryKind.Denied; }
        catch (IOException)
        {
            // An I/O error while following a link is blamed on the link; on a plain entry it is
            // treated as an access problem.
            return linkTarget is null ? EntryKind.Denied : EntryKind.Broken;
        }
    }

    private static void AddCommandFiles(ScanState state, RootSpec spec, CancellationToken ct)
    {
        try
        {
            if (!Directory.Exists(spec.Root)) return;
            var key = SkillPaths.Canonicalize(spec.Root);

            List<EntryBuilder> root;
            // Same shared-root rule as AddSkillDirs, but here the profile pass returns at once
            // because commands have no further work.
            if (spec.ProfileLabel is not null && state.Roots.TryGetValue(key, out root!))
            {
                foreach (var prior in root) prior.AddProfileLabel(spec.ProfileLabel);
                return;
            }
            root = state.RegisterRoot(key);

            var enumeration = new EnumerationOptions
            {
                RecurseSubdirectories = true,
                MaxRecursionDepth = 8,
                IgnoreInaccessible = true,
            };
            foreach (var file in Directory.EnumerateFiles(spec.Root, "*.md", enumeration))
            {
                if (ct.IsCancellationRequested) return;
                try
                {
                    var (outcome, raw) = ReadSkillFile(file);
                    // Missing, denied or oversized command files are skipped rather than listed as
                    // unreadable.
                    if (outcome != ReadOutcome.Ok) continue;

                    var parsed = SkillFrontmatter.Parse(raw!);
                    var entry = new EntryBuilder(file, spec.Root, spec.Origin, "claude",
                        [.. spec.SeenBy], SkillPaths.TryReadLink(file),
                        SkillEntryState.Readable, spec.ProfileLabel, spec.RepositoryName, spec.IsFallback);
                    var canonicalFile = SkillPaths.Canonicalize(file);
                    state.Add(canonicalFile, entry, root, () => new DiscoveredSkill(
                        "claude", spec.Scope, parsed.Name ?? CommandNameFor(spec.Root, file),
                        parsed.Description, Path.GetDirectoryName(file) ?? spec.Root, file,
                        parsed.Body, spec.RepositoryName, PluginName: null,
                        IsLegacyCommand: true, SupportingFileCount: 0), resolvedPath: canonicalFile);
                }
                catch (Exception)
                {
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Claude Code exposes nested commands colon-joined, so a traversal-collected command must
    /// match by that name rather than its basename or two commands would share one matcher.
    /// </summary>
    private static string CommandNameFor(string root, string file)
        => Path.ChangeExtension(Path.GetRelativePath(root, file), null)
            .Replace(Path.DirectorySeparatorChar, ':')
            .Replace(Path.AltDirectorySeparatorChar, ':');

    /// <summary>
    /// One skill root.
    /// </summary>
    private sealed record RootSpec(
        string Root,
        SkillScope Scope,
        SkillOrigin Origin,
        string Harness,
        string[] SeenBy,
        bool OpenCodeSees,
        string? RepositoryName = null,
        string? ProfileLabel = null,
        bool IsFallback = false,
        string? PluginName = null,
        bool WalkSynced = false,
        /// Scope of the plugin install that supplied this root.
        PluginInstallScope? PluginScope = null,
        string? PluginVersion = null,
        /// The repository root a project-scope plugin belongs to; part of each entry's dedup key,
        /// so two projects holding their own copy of one plugin are both listed.
        string? ScopedToRoot = null);

    private sealed class ScanState
    {
        private readonly Dictionary<string, SkillBuilder> _byKey =
            new(SkillPaths.Comparer);

        public List<SkillBuilder> Skills { get; } = [];
        public Dictionary<string, List<EntryBuilder>> Roots { get; } =
            new(SkillPaths.Comparer);

        public List<EntryBuilder> RegisterRoot(string rootKey)
        {
            if (!Roots.TryGetValue(rootKey, out var existing))
            {
                Roots[rootKey] = existing = [];
            }
            return existing;
        }

        public void Add(string key, EntryBuilder entry, List<EntryBuilder> root, Func<DiscoveredSkill> create,
            string? resolvedPath)
        {
            if (!_byKey.TryGetValue(key, out var skill))
            {
                // The factory runs only for the first entry with this key, so later duplicates
                // keep the first entry's name, description and body.
                skill = new SkillBuilder(create(), resolvedPath);
                _byKey[key] = skill;
                Skills.Add(skill);
            }

            // Two overlapping paths into one directory must not count as two copies, or anything
            // downstream keyed on Entries.Count as a copy count would treat the skill as shared.
            if (skill.Entries.Any(e => SkillPaths.Comparer.Equals(e.Path, entry.Path)))
            {
                return;
            }

            skill.Entries.Add(entry);
            root.Add(entry);
        }
    }

    private sealed class SkillBuilder(DiscoveredSkill skill, string? resolvedPath)
    {
        public List<EntryBuilder> Entries { get; } = [];

        public DiscoveredSkill Build()
            => skill with
            {
                Entries = Entries.Select(e => e.Build()).ToList(),
                ResolvedPath = resolvedPath,
            };
    }

    /// <summary>
    /// Accumulates one entry's state. Profile labels can still be added after construction when
    /// another profile shares the same root.
    /// </summary>
    private sealed class EntryBuilder
    {
        private readonly List<string> _profileLabels;

        public EntryBuilder(string path, string rootPath, SkillOrigin origin, string harness,
            List<string> seenBy, string? linkTarget, SkillEntryState state, string? profileLabel,
            string? repositoryName, bool isFallback)
        {
            Path = path;
            RootPath = rootPath;
            Origin = origin;
            Harness = harness;
            SeenBy = seenBy;
            LinkTarget = linkTarget;
            State = state;
            RepositoryName = repositoryName;
            IsFallback = isFallback;
            // Labels compare ordinally; a null label leaves the list empty, which Build reports as
            // null.
            _profileLabels = profileLabel is null ? [] : [profileLabel];
        }

        public string Path { get; }
        public string RootPath { get; }
        public SkillOrigin Origin { get; }
        public string Harness { get; }
        public List<string> SeenBy { get; }
        public string? LinkTarget { get; }
        public SkillEntryState State { get; }
        public string? RepositoryName { get; }
        public bool IsFallback { get; }

        /// <summary>
        /// Adds a profile label discovered after this entry was built, ignoring duplicates.
        /// </summary>
        public void AddProfileLabel(string label)
        {
            if (!_profileLabels.Contains(label, StringComparer.Ordinal)) _profileLabels.Add(label);
        }

        public SkillEntry Build() => new(Path, RootPath, Origin, Harness, SeenBy, LinkTarget, State,
            _profileLabels.Count == 0 ? null : _profileLabels.ToList(), RepositoryName, IsFallback);
    }

    private enum EntryKind
    {
        Directory,
        NotDirectory,
        Broken,
        Denied,
    }

    private enum ReadOutcome
    {
        Ok,
        Missing,
        Denied,
        TooLarge,
    }

    /// <summary>
    /// Claude plugin skills. For each plugin in the registry the last user or managed install and
    /// the last project or local install are taken, and their skills are added wherever the
    /// enablement layers allow them.
    /// </summary>
    private void AddPluginSkills(ScanState state, string claudeHome, string? profileLabel,
        IReadOnlyList<SkillRepoRef> repositories, CancellationToken ct)
    {
        try
        {
            var installsPath = Path.Combine(claudeHome, "plugins", "installed_plugins.json");
            var installs = ClaudePluginRegistry.ReadInstalls(installsPath);
            if (installs is null) return;

            // A profile home has its own settings.json, so its enablement is its own too; the
            // managed policy layer is machine-global.
            var enabledUser = ClaudePluginRegistry.ReadEnabledPlugins(
                Path.Combine(claudeHome, "settings.json"));
            var enabledManaged = ClaudePluginRegistry.ReadEnabledPlugins(ClaudePaths.ManagedSettingsFile);
            var projectLayers = new Dictionary<string, (IReadOnlyDictionary<string, bool>? Project,
                IReadOnlyDictionary<string, bool>? Local)>(SkillPaths.Comparer);

            foreach (var (pluginName, history) in installs)
            {
                if (ct.IsCancellationRequested) return;

                // User and managed installs exist once, outside any repository.
                var user = history.LastOrDefault(i => i.Scope is PluginInstallScope.User
                                                  or PluginInstallScope.Managed);
                if (user is not null
                    && ClaudePluginEnablementPolicy.IsEnabled(
                        pluginName, user.Scope, [enabledUser, null, null, enabledManaged]))
                {
                    AddSkillDirs(state, PluginSpec(user, profileLabel, repository: null), ct);
                }

                // A project-scoped install is checked against each repository's own settings, so
                // its skills are only listed where that repository enables it.
                var project = history.LastOrDefault(
                    i => i.Scope is PluginInstallScope.Project or PluginInstallScope.Local);
                if (project is null) continue;

                foreach (var repo in repositories)
                {
                    if (string.IsNullOrWhiteSpace(repo.RootPath)) continue;
                    // Settings per repository are read once and cached for every plugin, keyed
                    // with the path comparer.
                    if (!projectLayers.TryGetValue(repo.RootPath, out var layers))
                    {
                        // Local settings live at the git layout's local-settings root when there is
                        // one, otherwise at the repository root.
                        var localRoot = GitLayout.ClaudeRootsFor(repo.RootPath)?.LocalSettingsRoot
                                        ?? repo.RootPath;
                        layers = (ClaudePluginRegistry.ReadEnabledPlugins(
                                      ClaudePaths.ProjectSettingsFile(repo.RootPath)),
                                  ClaudePluginRegistry.ReadEnabledPlugins(
                                      ClaudePaths.LocalSettingsFile(localRoot)));
                        projectLayers[repo.RootPath] = layers;
                    }

                    if (!ClaudePluginEnablementPolicy.IsEnabled(
                            pluginName, project.Scope, [enabledUser, layers.Project, layers.Local, enabledManaged]))
                    {
                        continue;
                    }
                    AddSkillDirs(state, PluginSpec(project, profileLabel, repo), ct);
                }
            }
        }
        catch (Exception)
        {
        }
    }

    private void AddCodexPluginSkills(ScanState state, CancellationToken ct)
    {
        try
        {
            var configPath = Path.Combine(_codexHome, "config.toml");
            // The config file is read with the same 1 MiB cap as skill files; any other status
            // means no Codex plugin skills.
            var read = AgentConfigFile.Read(configPath, MaxSkillFileBytes);
            if (read.Status != ConfigReadStatus.Ok) return;
            var parsed = TomlSubsetReader.Parse(read.Text);
            if (parsed.Root is null) return;
            var enabled = CodexConfigProjection.ReadPluginEnablement(parsed.Root);
            foreach (var (name, version, root) in CodexPluginSkillRoots.Enumerate(_codexHome, enabled))
            {
                if (ct.IsCancellationRequested) return;
                AddSkillDirs(state, new RootSpec(root, SkillScope.Plugin,
                    SkillOrigin.PluginCatalog, "codex", ["codex"], OpenCodeSees: false,
                    PluginName: name, PluginVersion: version), ct);
            }
        }
        catch (Exception)
        {
        }
    }

    private static RootSpec PluginSpec(ClaudePluginInstall install, string? profileLabel,
        SkillRepoRef? repository)
        => new(Path.Combine(install.InstallPath, "skills"), SkillScope.Plugin,
               SkillOrigin.PluginCatalog, "claude", ["claude"], OpenCodeSees: false,
               RepositoryName: repository?.DisplayName, ProfileLabel: profileLabel,
               PluginName: install.Id, PluginScope: install.Scope, PluginVersion: install.Version,
               ScopedToRoot: repository?.RootPath);

    private static (ReadOutcome outcome, string? text) ReadSkillFile(string path)
    {
        try
        {
            // Sharing read, write and delete lets a file another tool is editing or replacing
            // still be read.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // Files over 1 MiB (1,048,576 bytes) are refused before reading.
            if (stream.Length > MaxSkillFileBytes) return (ReadOutcome.TooLarge, null);
            using var reader = new StreamReader(stream);
            return (ReadOutcome.Ok, reader.ReadToEnd());
        }
        catch (FileNotFoundException) { return (ReadOutcome.Missing, null); }
        catch (DirectoryNotFoundException) { return (ReadOutcome.Missing, null); }
        catch (UnauthorizedAccessException) { return (ReadOutcome.Denied, null); }
        catch (IOException) { return (ReadOutcome.Denied, null); }
    }

    private static int CountSupportingFiles(string dir)
    {
        try
        {
            var enumeration = new EnumerationOptions
            {
                RecurseSubdirectories = true,
                MaxRecursionDepth = 8,
                IgnoreInaccessible = true,
                // Links are not followed, so a linked tree is not counted.
                AttributesToSkip = FileAttributes.ReparsePoint,
            };
            var total = Directory.EnumerateFiles(dir, "*", enumeration).Count();
            // SKILL.md itself is among the enumerated files, so it is subtracted; a folder holding
            // only SKILL.md and two other files reports 2. Math.Max keeps the count at 0 if
            // SKILL.md was not enumerated.
            return Math.Max(0, total - 1);
        }
        catch (Exception)
        {
            return 0;
        }
    }

    private static bool PathExists(string path)
    {
        // Directory.Exists is false for a dangling link, so the link itself is also checked.
        try { return Directory.Exists(path) || SkillPaths.TryReadLink(path) is not null; }
        catch (Exception) { return false; }
    }
}
