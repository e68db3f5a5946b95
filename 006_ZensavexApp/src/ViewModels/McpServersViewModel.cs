/*
 * Loads an MCP configuration snapshot through a reader resolved from a fresh DI scope, either for
 * the current worktree or for the machine's Claude profile targets. It then rebuilds a flat list
 * of header, server and failure rows from that snapshot. SetWorkspace and LoadAsync share a
 * sequence counter, so a load that finishes after a newer load or a workspace change drops its
 * result. SetFilter and each accepted load re-run ApplyFilter, which rebuilds Items from the
 * stored snapshot and keeps the selection when a matching server survives. The reveal and open
 * commands act on the selected server through a service resolved per call.
 */
using System.Collections.ObjectModel;
using Zensavex.App.Services;
using Zensavex.Application.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The read-only MCP servers pane: servers from the config files of each
/// AI harness, across the user's profiles or the workspace's worktree,
/// grouped harness → scope. The latest load request wins.
/// </summary>
public partial class McpServersViewModel : ViewModelBase
{
    /// <summary>
    /// Null only when the parameterless constructor is used; LoadAsync and the file commands then
    /// do nothing.
    /// </summary>
    private readonly IServiceScopeFactory? _scopeFactory;
    /// <summary>
    /// Bumped by every load and every workspace change; each load compares its captured value
    /// against it before touching state.
    /// </summary>
    private int _loadSeq;
    /// <summary>
    /// Last accepted snapshot; filtering reads it again without reloading.
    /// </summary>
    private McpConfigSnapshot _snapshot = McpConfigSnapshot.Empty;
    private string? _worktree;
    private string _search = string.Empty;
    /// <summary>
    /// "all" turns the harness filter off; any other value is compared exactly with each server's
    /// and failure's HarnessKind.
    /// </summary>
    private string _harness = "all";

    /// <summary>
    /// Mixes header, server and failure row view models in display order, hence the object element
    /// type.
    /// </summary>
    public ObservableCollection<object> Items { get; } = new();

    [ObservableProperty]
    private McpServerRowViewModel? selectedServer;

    [ObservableProperty]
    private bool isLoading;

    [ObservableProperty]
    private bool hasLoaded;

    [ObservableProperty]
    private bool hasNoServers;

    [ObservableProperty]
    private bool hasNoMatches;

    [ObservableProperty]
    private string countLabel = string.Empty;

    public McpServersViewModel()
    {
    }

    public McpServersViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    /// <summary>Selecting a header or failure row clears the server selection.</summary>
    public object? SelectedItem
    {
        get => SelectedServer;
        set
        {
            // Header and failure rows fail the cast and leave SelectedServer null.
            SelectedServer = value as McpServerRowViewModel;
            // Raises SelectedItem's own change notification, since the setter above only notifies
            // SelectedServer.
            OnPropertyChanged();
        }
    }

    public bool ShowWorkspaceHint => _worktree is null;

    /// <summary>
    /// The reader's worktree, or null for no workspace. A new worktree
    /// drops the current snapshot and any load still in flight.
    /// </summary>
    public void SetWorkspace(string? worktreePath)
    {
        // Ordinal match, with null equal to null, so setting the same path keeps the snapshot and
        // any load in flight.
        if (string.Equals(_worktree, worktreePath, StringComparison.Ordinal))
        {
            return;
        }

        _worktree = worktreePath;
        // Invalidates any load in flight so its result cannot land in the new workspace.
        _loadSeq++;
        _snapshot = McpConfigSnapshot.Empty;
        HasLoaded = false;
        SelectedServer = null;
        // Only the rows are cleared; CountLabel and the empty-state flags keep their values until
        // the next ApplyFilter.
        Items.Clear();
        OnPropertyChanged(nameof(ShowWorkspaceHint));
    }

    public void SetFilter(string search, string harness)
    {
        // Only the search is trimmed, so a whitespace-only search turns the text filter off.
        _search = search.Trim();
        _harness = harness;
        ApplyFilter();
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        if (_scopeFactory is null)
        {
            return;
        }

        var seq = ++_loadSeq;
        ErrorMessage = null;
        // The spinner shows only before the first successful load; later reloads keep the current
        // list visible.
        IsLoading = !HasLoaded;

        try
        {
            McpConfigSnapshot snapshot;
            using (var scope = _scopeFactory.CreateScope())
            {
                var reader = scope.ServiceProvider.GetService<IMcpConfigReader>();
                if (reader is null)
                {
                    // A missing reader yields an empty snapshot, which still counts as a
                    // successful load.
                    snapshot = McpConfigSnapshot.Empty;
                }
                else if (_worktree is { } worktree)
                {
                    snapshot = await reader.ReadWorkspaceAsync(
                        worktree, await WorkspaceTargetAsync(scope.ServiceProvider, worktree));
                }
                else
                {
                    // Machine mode reads one target per profile and labels targets only when there
                    // are several, so a single profile gives unlabelled headers.
                    var targets = await ClaudePluginProfiles.TargetsAsync(
                        scope.ServiceProvider.GetService<IClaudeProfileService>());
                    snapshot = await reader.ReadMachineAsync(
                        targets.Select(t => new McpClaudeTarget(
                            t.ConfigDir,
                            targets.Count > 1 ? t.Label : null)).ToList());
                }
            }

            // A newer load or a workspace change happened during the awaits, so this result is
            // dropped silently.
            if (seq != _loadSeq)
            {
                return;
            }

            _snapshot = snapshot;
            HasLoaded = true;
            ApplyFilter();
        }
        catch (Exception)
        {
            // Errors from superseded loads are ignored; the previous snapshot and rows stay as
            // they were.
            if (seq == _loadSeq)
            {
                ErrorMessage = "Couldn't read MCP configuration.";
            }
        }
        finally
        {
            // Only the newest load clears IsLoading, so an older load finishing cannot hide a
            // newer load's spinner.
            if (seq == _loadSeq)
            {
                IsLoading = false;
            }
        }
    }

    /// <summary>
    /// The Claude target for a workspace: the config directory and label of
    /// the profile that owns its launch. Best-effort, because the launch spec is optional.
    /// </summary>
    private static async Task<McpClaudeTarget> WorkspaceTargetAsync(
        IServiceProvider services, string worktree)
    {
        // Any failure in the launch or profile lookup is swallowed and ends in the null target
        // below.
        try
        {
            var launch = services.GetService<IWorkspaceLaunchService>();
            var spec = launch is null
                ? null
                : await launch.GetAsync(worktree);
            var profileId = spec?.ClaudeProfileId;
            var profiles = profileId is null
                ? null
                : services.GetService<IClaudeProfileService>();
            string? label = null;
            if (profiles is not null && profileId is not null)
            {
                var configDir = await profiles.GetConfigDirectoryAsync(profileId.Value);
                var profile = await profiles.GetAsync(profileId.Value);
                label = profile?.Name;
                // The label is returned only with a non-blank config directory; otherwise both
                // values fall through to null.
                if (!string.IsNullOrWhiteSpace(configDir))
                {
                    return new McpClaudeTarget(configDir, label);
                }
            }
        }
        catch (Exception)
        {
        }

        // Both values are null when no profile with a usable config directory was found.
        return new McpClaudeTarget(null, null);
    }

    private void ApplyFilter()
    {
        // Captured before the rows are rebuilt so the old selection can be matched against the new
        // rows.
        var selected = SelectedServer?.Info;
        Items.Clear();
        var servers = _snapshot.Servers
            .Where(s => _harness == "all" || s.HarnessKind == _harness);
        if (_search.Length > 0)
        {
            // Matches name, command name or URL host, ignoring case; a null command or host never
            // matches.
            servers = servers.Where(s =>
                s.Name.Contains(_search, StringComparison.OrdinalIgnoreCase)
                || (s.CommandName?.Contains(_search, StringComparison.OrdinalIgnoreCase) ?? false)
                || (s.UrlHost?.Contains(_search, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        var filtered = servers.ToList();
        McpServerRowViewModel? restored = null;
        // Groups are sorted by harness (claude, codex, then others), then by scope (Workspace,
        // Project, Local, User, rest), then by source label. Servers within a group are sorted by
        // name, ignoring case.
        foreach (var group in filtered
                     .GroupBy(s => new { s.HarnessKind, s.Scope, s.SourceLabel })
                     .OrderBy(g => HarnessOrder(g.Key.HarnessKind))
                     .ThenBy(g => ScopeOrder(g.Key.Scope))
                     .ThenBy(g => g.Key.SourceLabel))
        {
            Items.Add(new McpGroupHeaderViewModel(
                HeaderFor(group.Key.HarnessKind, group.Key.Scope, group.Key.SourceLabel)));
            foreach (var info in group.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase))
            {
                var row = new McpServerRowViewModel(info, _worktree is not null);
                // The selection survives only if a new row's Info compares == to the old one;
                // otherwise SelectedServer becomes null below.
                if (selected is not null && row.Info == selected)
                {
                    restored = row;
                }

                Items.Add(row);
            }
        }

        // Failures follow the harness filter but ignore the search text, and are listed after all
        // groups.
        foreach (var failure in _snapshot.Failures
                     .Where(f => _harness == "all" || f.HarnessKind == _harness))
        {
            Items.Add(new McpFailureRowViewModel(failure));
        }

        SelectedServer = restored;

        // The unreadable note counts every failure, while the server count is filtered. For
        // example, 3 visible servers and 1 failure give "3 servers · 1 file unreadable".
        var unreadable = _snapshot.Failures.Count;
        var core = filtered.Count == 1 ? "1 server" : $"{filtered.Count} servers";
        var unreadableNote = unreadable switch
        {
            0 => string.Empty,
            1 => " · 1 file unreadable",
            _ => $" · {unreadable} files unreadable",
        };
        CountLabel = core + unreadableNote;
        // HasNoServers means nothing was found at all; HasNoMatches means servers exist but the
        // filters hide them. Both stay false before the first load.
        HasNoServers = HasLoaded && _snapshot.Servers.Count == 0 && unreadable == 0;
        HasNoMatches = HasLoaded && _snapshot.Servers.Count > 0 && filtered.Count == 0;
    }

    private static int HarnessOrder(string kind) => kind switch
    {
        "claude" => 0,
        "codex" => 1,
        _ => 2,
    };

    private static int ScopeOrder(McpScope scope) => scope switch
    {
        McpScope.Workspace => 0,
        McpScope.Project => 1,
        McpScope.Local => 2,
        McpScope.User => 3,
        _ => 4,
    };

    private static string HeaderFor(string harness, McpScope scope, string? label)
    {
        // The scope is written by its enum name, giving a header such as "<harness name> · Project
        // · <label>". The label is appended only when it is present and the scope is not
        // Workspace.
        var descriptor = AiHarness.ForKind(harness).DisplayName + " · " + scope;
        return label is not null && scope != McpScope.Workspace
            ? descriptor + " · " + label
            : descriptor;
    }

    /// <summary>
    /// Opens the folder holding the source file, or falls back to the path itself when
    /// GetDirectoryName returns null.
    /// </summary>
    [RelayCommand]
    private Task RevealSourceAsync() =>
        WithSelected<IFilesystemOpener>((opener, row) => opener.OpenFolderAsync(
            Path.GetDirectoryName(row.Info.SourceFile) ?? row.Info.SourceFile));

    /// <summary>
    /// Does nothing for rows whose CanOpenSource is false.
    /// </summary>
    [RelayCommand]
    private Task OpenSourceAsync() =>
        WithSelected<IFilesystemOpener>((opener, row) => row.CanOpenSource
            ? opener.OpenFileAsync(row.Info.SourceFile)
            : Task.CompletedTask);

    private Task WithSelected<T>(Func<T, McpServerRowViewModel, Task> action) where T : class
    {
        // The row is captured up front, so a selection change during the call does not switch the
        // target. A missing service makes the action a no-op.
        var row = SelectedServer;
        if (row is null || _scopeFactory is null)
        {
            return Task.CompletedTask;
        }

        return RunGuardedAsync(async () =>
        {
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetService<T>();
            if (service is not null)
            {
                await action(service, row);
            }
        });
    }
}
