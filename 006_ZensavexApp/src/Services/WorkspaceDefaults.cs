using Zensavex.Application.Dto;
using Zensavex.Domain;

namespace Zensavex.App.Services;

/// <summary>
/// Everything the workspace's launch controls need to come up: the saved branch and harness
/// choice, the launch settings and permission mode, plus optional cloud, profile, catalog and
/// capability data that default to empty when not supplied.
/// </summary>
public sealed record WorkspaceDefaults(
    IReadOnlyList<string> Branches,
    string SelectedBranch,
    string HarnessKind,
    string CustomCommand,
    string Model,
    string Effort,
    string PermissionMode,
    string UltracodeSettingsPath,
    string StartupCommand,
    bool CloudAvailable = false,
    string? CloudUnavailableReason = null,
    bool RunInCloud = false,
    IReadOnlyList<ClaudeProfile>? ClaudeProfiles = null,
    Guid? ClaudeProfileId = null,
    string? BranchesUnavailableReason = null,
    bool AutoUpdateBaseBranch = false,
    CodexLaunchOptions? CodexLaunch = null,
    OpenCodeLaunchOptions? OpenCodeLaunch = null,
    CodexCliSurface? CodexSurface = null,
    OpenCodeCatalog? OpenCodeCatalog = null,
    string? DefaultBranch = null,
    EnabledHarnesses? Enabled = null,
    bool Ultracode = false,
    InstalledHarnesses? Installed = null,
    string? CustomHarnessName = null,
    HarnessDefaultHints? Hints = null,
    AntigravityLaunchOptions? AntigravityLaunch = null,
    AntigravityCatalog? AntigravityCatalog = null)
{
    /// <summary>Per-harness launch bundle the controls start with.</summary>
    public HarnessLaunchOptions ToLaunchOptions() =>
        HarnessLaunchOptions.From(Model, Effort, Ultracode, PermissionMode, UltracodeSettingsPath,
            CodexLaunch, OpenCodeLaunch, AntigravityLaunch);

    /// <summary>The branch-selection slice of this object.</summary>
    public RepositoryBranchDefaults BranchSection =>
        new(Branches, SelectedBranch, DefaultBranch, BranchesUnavailableReason);
}

/// <summary>Branch-selection state as one block, independent of the launch fields.</summary>
public sealed record RepositoryBranchDefaults(
    IReadOnlyList<string> Branches,
    string? SelectedBranch,
    string? DefaultBranch,
    string? BranchesUnavailableReason)
{
    /// <summary>
    /// Sentinel for a repository whose branches are not known: an empty list rather than null, so
    /// callers can enumerate Branches without a null check, and no selected or default branch. It
    /// is one shared instance, which is sound only because the record's properties are init-only
    /// and the empty array cannot be added to. Note that BranchSection never returns it; it always
    /// builds a new record, so compare by value, not by reference.
    /// </summary>
    public static RepositoryBranchDefaults None { get; } =
        new(Array.Empty<string>(), null, null, null);
}
