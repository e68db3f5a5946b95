using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Zensavex.App.Services;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using CommunityToolkit.Mvvm.Input;
using Lucide.Avalonia;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Zensavex.App.ViewModels
{
    public partial class AiPanelViewModel
    {
        /// <summary>
        /// Creates a tab's child VM and its bookkeeping. Does not launch or select.
        /// </summary>
        /// <remarks>
        /// A primary lands before the first existing tab of its directory; every other tab appends.
        /// </remarks>
        private WorkspaceTerminalTabViewModel AddTabCore(string dir, string title, bool isPrimary, TerminalStartup? explicitStartup)
        {
            // The key is the directory plus a run-wide counter, e.g. "/src/app#7", so keys never
            // repeat within a run, even after tabs close.
            var tab = new WorkspaceTerminalTabViewModel(this, $"{dir}#{_nextTabId++}", dir, title, isPrimary, explicitStartup);

            // FindIndex returns -1 when the directory has no tabs yet, so a first primary is
            // appended like any other tab.
            var index = isPrimary ? _tabs.FindIndex(t => DirEquals(t.Directory, dir)) : -1;

            if (index >= 0)
            {
                _tabs.Insert(index, tab);
            }
            else
            {
                _tabs.Add(tab);
            }

            // _running is a set of directories, so a second tab in the same directory adds nothing
            // new.
            _running.Add(dir);

            // Launched this run — a later relaunch no longer resumes from a transcript.
            if (isPrimary)
            {
                _launchedThisRun.Add(dir);
            }

            // A primary always becomes the active tab; any other only when the dir has none yet.
            if (isPrimary || !_activeTabKeyByDir.ContainsKey(dir))
            {
                _activeTabKeyByDir[dir] = tab.Key;
            }

            return tab;
        }

        /// <summary>
        /// The next free name for a tab of <paramref name="baseTitle"/> kind — the bare name first, then
        /// "Terminal 2" … — so tabs of one deck stay tell-apart.
        /// </summary>
        internal static string NextTitle(IEnumerable<string> existingTitles, string baseTitle)
        {
            var taken = new HashSet<string>(existingTitles, StringComparer.Ordinal);
            // The loop always ends because the taken set is finite. With "Terminal" and "Terminal
            // 2" taken, the result is "Terminal 3"; a suffix of 1 is never written out.
            for (var suffix = 1; ; suffix++)
            {
                var candidate = suffix == 1 ? baseTitle : $"{baseTitle} {suffix}";
                if (!taken.Contains(candidate))
                {
                    return candidate;
                }
            }
        }

        /// <summary>
        /// Tells every tab that the selection changed, so each tab's selected and lit state is re-read,
        /// including the Git and Skills tabs.
        /// </summary>
        private void RaiseTabSelectionChanged()
        {
            foreach (var tab in _tabs)
            {
                tab.RaiseIsSelectedChanged();
                // The tab's lit state tracks the surface, which just changed.
                tab.RaiseHarnessChanged();
            }

            _gitTab?.RaiseIsSelectedChanged();
            _skillsTab?.RaiseIsSelectedChanged();

            // Liveness depends on which surface is selected, so the properties pane is told as
            // well.
            Properties.NotifyTerminalLivenessChanged();
        }

        private static bool DirEquals(string a, string b)
        {
            return string.Equals(a, b, StringComparison.Ordinal);
        }

        private WorkspaceTerminalTabViewModel? FindTab(string key)
        {
            return _tabs.FirstOrDefault(t => string.Equals(t.Key, key, StringComparison.Ordinal));
        }

        private List<WorkspaceTerminalTabViewModel> TabsFor(string dir)
        {
            return _tabs.Where(t => DirEquals(t.Directory, dir)).ToList();
        }





        /// <summary>Re-reads the agent command the add-tab options are built from.</summary>
        public Task RefreshAddTabOptionsAsync(bool throwOnError = false)
        {
            return RefreshAgentCommandAsync(throwOnError);
        }

        /// <summary>
        /// Opens another terminal tab in the displayed directory (<see cref="CurrentTerminalDirectory"/>)
        /// and selects it.
        /// </summary>
        /// <remarks>
        /// The tab runs a plain shell, titled <c>Terminal</c>, <c>Terminal 2</c>…, and keeps the
        /// directory's <see cref="TerminalStartup.ClaudeConfigDir"/>.
        /// </remarks>
        [RelayCommand]
        private void OpenTerminalTab()
        {
            var dir = CurrentTerminalDirectory;
            if (dir == null)
            {
                return;
            }

            // A terminal is a shell, not an agent, so it takes a bland title rather than the harness name.
            var title = NextTitle(TabsFor(dir).Select(t => t.Title), "Terminal");
            var tab = AddTabCore(dir, title, false, new TerminalStartup(Command: null, Prompt: null,
                ClaudeConfigDir: StartupFor(dir).ClaudeConfigDir));
            // AddTabCore only makes a non-primary tab active when the directory had none, so a
            // newly opened terminal is made active here explicitly.
            _activeTabKeyByDir[dir] = tab.Key;
            SelectedWorkspaceTab = WorkspaceTab.Ai;
            OnRunningChanged();
        }

        /// <summary>
        /// Shows the repo skills view for the displayed worktree.
        /// </summary>
        /// <remarks>
        /// Does nothing while a launch is in progress, or when the owner worktree is another one.
        /// </remarks>
        [RelayCommand]
        private void OpenRepoSkillsTab()
        {
            var dir = CurrentTerminalDirectory;
            if (dir == null)
            {
                return;
            }

            if (IsLaunching)
            {
                return;
            }

            // While a worktree owns the panel, skills are only opened for that same worktree. When
            // no worktree owns it, any displayed directory is accepted.
            var ownerPath = _axisOwnerPath;
            if (ownerPath != null && !DirEquals(ownerPath, dir))
            {
                return;
            }

            WorkspaceSkills.SetFixedProjectRoot(string.Empty, dir, _repositoryId);
            ShowRepoSkills();
        }

        /// <summary>
        /// Opens another tab running a harness picked from the <c>+</c> menu.
        /// </summary>
        /// <remarks>
        /// The command is the saved agent command composed with the harness's settings
        /// (<see cref="ComposeHarnessCommandAsync"/>). Unknown kinds and empty commands open nothing.
        /// </remarks>
        [RelayCommand]
        private async Task OpenHarnessTabAsync(string kind)
        {
            var dir = CurrentTerminalDirectory;
            if (dir == null)
            {
                return;
            }

            // ForKind is expected to fall back to some default for an unknown kind, so any kind
            // that does not round-trip unchanged is rejected.
            if (!string.Equals(AiHarness.ForKind(kind).Kind, kind, StringComparison.Ordinal))
            {
                return;
            }

            var command = await ComposeHarnessCommandAsync(kind);
            if (string.IsNullOrWhiteSpace(command))
            {
                return;
            }

            await PrepareAgentLaunchAsync(kind, StartupFor(dir).ClaudeConfigDir);

            // The user may have moved to another worktree while this was awaited.
            if (!DirEquals(dir, CurrentTerminalDirectory))
            {
                return;
            }

            var title = NextTitle(TabsFor(dir).Select(t => t.Title), AiHarness.TabTitleForKind(kind));
            var tab = AddTabCore(dir, title, false, new TerminalStartup(command, Prompt: null,
                ClaudeConfigDir: StartupFor(dir).ClaudeConfigDir));

            _activeTabKeyByDir[dir] = tab.Key;
            SelectedWorkspaceTab = WorkspaceTab.Ai;
            OnRunningChanged();
        }



        /// <summary>The env hook, awaited — <see cref="BeforeAgentLaunchAsync"/>.</summary>
        private Task PrepareAgentLaunchAsync(string kind, string? claudeConfigDir)
        {
            // When no hook is attached, this completes at once.
            return BeforeAgentLaunchAsync?.Invoke(kind, claudeConfigDir) ?? Task.CompletedTask;
        }

        /// <summary>
        /// The harness a tab's effective command speaks, read off the tab's own startup command.
        /// </summary>
        internal string HarnessKindForTab(WorkspaceTerminalTabViewModel tab)
        {
            return AiHarness.InferKindFromCommandLine(StartupForTab(tab).Command);
        }

        /// <summary>The tab's harness display name.</summary>
        internal string BaseTitleForTab(WorkspaceTerminalTabViewModel tab)
        {
            return AiHarness.TabTitleForKind(HarnessKindForTab(tab));
        }

        /// <summary>
        /// The harness the worktree's active tab runs, or <c>null</c> when it has no active tab.
        /// </summary>
        internal string? ActiveTabHarnessKindFor(string dir)
        {
            var key = ActiveTabKeyFor(dir);
            var tab = key is null ? null : FindTab(key);
            return tab is null ? null : HarnessKindForTab(tab);
        }

        /// <summary>
        /// The harness the selected worktree's startup command launches, shown as a tab badge.
        /// </summary>
        public string AiTabHarnessKind => AiHarness.InferKindFromCommandLine(StartupFor(SelectedWorkspacePath).Command);



        /// <summary>
        /// The session title held for a tab, or <c>null</c> until a read has produced one.
        /// </summary>
        internal string? SessionTitleForTab(WorkspaceTerminalTabViewModel tab)
        {
            return _aiTitles.TryGetValue(tab.Key, out var title) ? title : null;
        }

        /// <summary>
        /// The session title held for the selected worktree's primary tab, or <c>null</c> when none is held.
        /// </summary>
        public string? AiTabTitle
        {
            get
            {
                var dir = SelectedWorkspacePath;
                return dir is not null
                    && PrimaryTabFor(dir) is { } primary
                        && _aiTitles.TryGetValue(primary.Key, out var title) ? title : null;
            }
        }


        /// <summary>
        /// Reads the session's title and shows it. A read that fails leaves the title the tab already had.
        /// </summary>
        /// <remarks>
        /// Unforced refreshes are throttled to one per tab per <see cref="AiTitleRefreshInterval"/>.
        /// A secondary tab without a transcript path is not read.
        /// </remarks>
        internal async Task RefreshAiTitleAsync(WorkspaceTerminalTabViewModel tab, string? transcriptPath, bool force)
        {
            // A tab closed while an event was in flight is ignored.
            if (_scopeFactory is null || FindTab(tab.Key) is null)
            {
                return;
            }

            // A primary tab can be read with no path, presumably by looking the session up from
            // the directory; a secondary tab has no such fallback.
            if (transcriptPath is null && !tab.IsPrimary)
            {
                return;
            }

            var now = DateTime.UtcNow;

            if (!force && _aiTitleReadAt.TryGetValue(tab.Key, out var last) && now - last < AiTitleRefreshInterval)
            {
                return;
            }

            // The timestamp is set before the read, so a read that fails or hangs still counts
            // against the throttle.
            _aiTitleReadAt[tab.Key] = now;
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var inspector = scope.ServiceProvider.GetService<IClaudeSessionInspector>();
                if (inspector is null)
                {
                    return;
                }

                var title = await inspector.GetSessionTitleAsync(
                    tab.Directory, transcriptPath, StartupForTab(tab).ClaudeConfigDir);

                ApplyAiTitle(tab, title);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Stores a read title for the tab and repaints when it changed.
        /// </summary>
        /// <param name="title"><c>null</c> or empty when the read produced nothing; the held title stays.</param>
        internal void ApplyAiTitle(WorkspaceTerminalTabViewModel tab, string? title)
        {
            // The tab is checked again because it may have closed during the await.
            if (title is not { Length: > 0 } || FindTab(tab.Key) is null)
            {
                return;
            }

            if (_aiTitles.TryGetValue(tab.Key, out var held)
                && string.Equals(held, title, StringComparison.Ordinal))
            {
                return;
            }

            _aiTitles[tab.Key] = title;

            RaiseAiTabTitle(tab.Directory);
        }

        /// <summary>
        /// Repaints every tab header of a worktree, and <see cref="AiTabTitle"/> when that worktree is selected.
        /// </summary>
        private void RaiseAiTabTitle(string dir)
        {
            foreach (var tab in TabsFor(dir))
            {
                tab.RaiseTitleChanged();
            }

            if (DirEquals(dir, SelectedWorkspacePath))
            {
                OnPropertyChanged(nameof(AiTabTitle));
            }
        }

        /// <summary>
        /// Remembers the surface and open reviews of the worktree being left. Pure memory, no I/O.
        /// </summary>
        private void CaptureWorkspaceTab()
        {
            var leaving = _axisOwnerPath;
            // An empty or missing owner means no worktree was showing, so there is nothing to
            // remember.
            if (leaving is null || leaving.Length == 0)
            {
                return;
            }

            _workspaceTabByDir[leaving] = new WorkspaceTabMemory(SelectedWorkspaceTab, GitTabOpened, SkillsTabOpened);
        }


        /// <summary>
        /// Whether the Git detail shows <paramref name="dir"/>.
        /// </summary>
        private bool GitDetailPointsAt(string dir)
        {
            var git = GitDetail;
            return git is not null
                && string.Equals(git.Node.Path, dir, StringComparison.Ordinal);
        }

        /// <summary>
        /// Whether the Git review belongs to <paramref name="dir"/> — a <see cref="WorktreeDetailViewModel"/>
        /// on that path, or a folder review whose <c>WorkspaceRoot</c> matches.
        /// </summary>
        private bool GitViewPointsAt(string dir)
        {
            if (GitDetailPointsAt(dir))
            {
                return true;
            }

            var fr = FolderReview;
            return fr is not null
                && string.Equals(fr.WorkspaceRoot, dir, StringComparison.Ordinal);
        }


        /// <summary>
        /// Shows a worktree, launching its primary tab when it has none yet.
        /// </summary>
        /// <remarks>
        /// The launch is serialized per worktree and abandoned when the user moves on to another
        /// worktree while it is being prepared.
        /// </remarks>
        public async Task ShowWorkspaceAsync(string worktreePath, Guid? repositoryId = null)
        {
            if (string.IsNullOrWhiteSpace(worktreePath))
            {
                return;
            }

            // A worktree that already has a primary is always shown. Otherwise it must be allowed
            // to host an agent.
            if (!HasPrimaryTab(worktreePath) && !MayHostAgentAt(worktreePath))
            {
                return;
            }

            DetachFolderPreparation(true);
            ShowBranchSwitcher = false;
            CaptureWorkspaceTab();
            WorkspaceSkills.SetFixedProjectRoot(string.Empty, worktreePath, repositoryId);
            // This is read after the early checks, because the arrival memory below depends on
            // whether a primary will be spawned.
            var willLaunch = !HasPrimaryTab(worktreePath);
            ApplyRememberedWorkspaceTab(worktreePath, willLaunch);
            _repositoryId = repositoryId;
            _pendingShowPath = worktreePath;
            // This timestamp is cleared on every exit from a launch, whether the launch succeeded
            // or was abandoned.
            _pendingLaunchStartedAtUtc = willLaunch ? DateTime.UtcNow : null;

            if (willLaunch)
            {
                var launchGate = PrimaryLaunchGateFor(worktreePath);
                // Launches for one worktree run one at a time behind this gate, so two quick shows
                // of the same path cannot both spawn a primary tab. The check below repeats the
                // test after the wait, because a launch that held the gate may have added the
                // primary meanwhile.
                await launchGate.WaitAsync();
                try
                {
                    if (!HasPrimaryTab(worktreePath))
                    {
                        await RefreshAgentCommandAsync(false);
                        var deferred = TakeDeferredFirstLaunch(worktreePath);
                        var restored = deferred.HasValue ? deferred : await ResolveRestoredStartupAsync(worktreePath);

                        // The user may have moved to another worktree while the command and
                        // startup were read. The deferred first launch is handed back so a later
                        // arrival can still use it, and the pending timestamp is cleared.
                        if (!DirEquals(worktreePath, _pendingShowPath))
                        {
                            ReturnDeferredFirstLaunch(worktreePath, deferred);
                            _pendingLaunchStartedAtUtc = null;
                            return;
                        }

                        var command = restored.HasValue ? restored.Value.Command : AgentCommand;
                        var kind = AiHarness.InferKindFromCommandLine(command);
                        // A restored startup carries its own Claude config directory, so the
                        // environment hook is prepared for that directory rather than the
                        // worktree's default one.
                        await PrepareAgentLaunchAsync(kind, (restored ?? StartupFor(worktreePath)).ClaudeConfigDir);

                        if (!DirEquals(worktreePath, _pendingShowPath))
                        {
                            ReturnDeferredFirstLaunch(worktreePath, deferred);
                            _pendingLaunchStartedAtUtc = null;
                            return;
                        }

                        if (!await MayLaunchAgentAtAsync(worktreePath))
                        {
                            ReturnDeferredFirstLaunch(worktreePath, deferred);
                            _pendingLaunchStartedAtUtc = null;
                            return;
                        }

                        // If the user left after the launch was allowed, the agent session just
                        // begun for this folder is ended. The earlier bail-outs do not need this
                        // because nothing had been started yet.
                        if (!DirEquals(worktreePath, _pendingShowPath))
                        {
                            await EndFolderSessionAgentAtAsync(worktreePath);
                            ReturnDeferredFirstLaunch(worktreePath, deferred);
                            _pendingLaunchStartedAtUtc = null;
                            return;
                        }

                        if (!HasPrimaryTab(worktreePath))
                        {
                            if (restored.HasValue)
                            {
                                // The restored startup is stored as this worktree's override
                                // before the tab is added, so the primary tab picks it up when it
                                // is created.
                                _startupOverrides[worktreePath] = restored.Value;
                            }

                            AddPrimaryTab(worktreePath);
                            _pendingLaunchStartedAtUtc = null;
                            BackfillHarnessKindAsync(worktreePath);
                            SelectedWorkspacePath = worktreePath;
                            OnRunningChanged();
                            // The title is read forced, bypassing the throttle, so a resumed
                            // session shows its title at once.
                            NameTabFromTranscript(worktreePath);
                            return;
                        }
                    }
                }
                finally
                {
                    launchGate.Release();
                }
            }

            // This path is reached when no launch was needed, or when another caller added the
            // primary while this one waited on the gate.
            SelectedWorkspacePath = worktreePath;
            NameTabFromTranscript(worktreePath);
        }

        private void NameTabFromTranscript(string dir)
        {
            var tab = PrimaryTabFor(dir);
            if (tab != null)
            {
                RefreshAiTitleAsync(tab, null, true);
            }
        }

        /// <summary>
        /// The startup a worktree's primary tab relaunches with: its saved launch spec, resuming the latest
        /// agent session found for it on the first launch of this run. <c>null</c> means the default startup.
        /// </summary>
        private async Task<TerminalStartup?> ResolveRestoredStartupAsync(string dir)
        {
            WorkspaceLaunchSpec? spec = null;
            try
            {
                if (_scopeFactory != null)
                {
                    using var scope = _scopeFactory.CreateScope();
                    var launches = scope.ServiceProvider.GetService<IWorkspaceLaunchService>();
                    if (launches != null)
                    {
                        spec = await launches.GetAsync(dir);
                    }
                }
            }
            catch (Exception)
            {
            }

            var claudeConfigDir = await ResolveClaudeConfigDirAsync(spec?.ClaudeProfileId);

            // A cloud session is never resumed locally; it relaunches with its saved command, or
            // the default when that is blank.
            if (spec != null && !string.IsNullOrEmpty(spec.CloudSessionId))
            {
                return new TerminalStartup(string.IsNullOrWhiteSpace(spec.Command) ? null : spec.Command,
                    null, claudeConfigDir, null, null, false);
            }

            if (string.Equals(spec?.HarnessKind, "shell", StringComparison.Ordinal))
            {
                return new TerminalStartup(null, null, claudeConfigDir, null, null, false);
            }

            var specCommand = spec?.Command;
            var command = !string.IsNullOrEmpty(specCommand) ? specCommand : AgentCommand;
            if (string.IsNullOrWhiteSpace(command))
            {
                return null;
            }

            var specKind = spec?.HarnessKind;
            var kind = !string.IsNullOrEmpty(specKind) ? specKind : AiHarness.InferKindFromCommandLine(command);

            // Without a saved command, a fresh relaunch returns null so the current default
            // command is used.
            TerminalStartup? restored = string.IsNullOrEmpty(specCommand)
                ? null
                : new TerminalStartup(command, null, claudeConfigDir, null, null, false);

            // Only the first launch of a directory in this run resumes a session; a later relaunch
            // starts fresh.
            if (_launchedThisRun.Contains(dir))
            {
                return restored;
            }

            // Other harnesses are probed only when the spec names no harness, since a saved kind
            // is taken as binding.
            var session = await FindResumableSessionAsync(dir, kind, string.IsNullOrEmpty(specKind), claudeConfigDir);
            if (session == null)
            {
                Log.Information("Workspace relaunch {Dir}: harness={Kind} resume={SessionId}", dir, kind, "fresh");
                return restored;
            }

            // A session found by another harness's locator switches the command to that harness's
            // base command, falling back to the current command when it has none.
            if (!string.Equals(session.HarnessKind, kind, StringComparison.Ordinal))
            {
                command = AiHarness.ForKind(session.HarnessKind).BaseCommand ?? command;
                kind = session.HarnessKind;
            }

            Log.Information("Workspace relaunch {Dir}: harness={Kind} resume={SessionId}", dir, kind, session.SessionId);
            return new TerminalStartup(AiHarness.ComposeResumeCommand(kind, command, session.SessionId),
                null, claudeConfigDir, null, null, false);
        }

        private async Task<string?> ResolveClaudeConfigDirAsync(Guid? claudeProfileId)
        {
            if (!claudeProfileId.HasValue || _scopeFactory == null)
            {
                return null;
            }

            try
            {
                using var scope = _scopeFactory.CreateScope();
                var profiles = scope.ServiceProvider.GetService<IClaudeProfileService>();
                return profiles != null
                    ? await profiles.GetConfigDirectoryAsync(claudeProfileId)
                    : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The agent session to resume in <paramref name="dir"/>: the harness's own locator first, then —
        /// when <paramref name="probeEveryHarness"/> — the most recently active session any other locator finds.
        /// </summary>
        private async Task<AgentSessionRef?> FindResumableSessionAsync(string dir, string kind, bool probeEveryHarness,
            string? claudeConfigDir = null)
        {
            if (_scopeFactory == null)
            {
                return null;
            }

            try
            {
                using var scope = _scopeFactory.CreateScope();
                var locators = scope.ServiceProvider.GetServices<IAgentSessionLocator>().ToList();
                if (locators.Count == 0)
                {
                    return null;
                }

                // One timeout covers the preferred lookup and all the others together.
                using var cts = new CancellationTokenSource(SessionLookupTimeout);
                var preferred = locators.FirstOrDefault(l => string.Equals(l.HarnessKind, kind, StringComparison.Ordinal));
                if (preferred != null
                    && await FindSafeAsync(preferred, dir, claudeConfigDir, cts.Token) is { } found)
                {
                    return found;
                }

                if (!probeEveryHarness)
                {
                    return null;
                }

                var others = await Task.WhenAll(locators
                    .Where(l => !ReferenceEquals(l, preferred))
                    .Select(l => FindSafeAsync(l, dir, claudeConfigDir, cts.Token)));
                // MaxBy returns null when the sequence is empty, so when no locator finds anything
                // the result is null.
                return others.Where(s => s != null).MaxBy(s => s!.LastActivityUtc);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
