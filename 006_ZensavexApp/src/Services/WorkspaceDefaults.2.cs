using System;
using System.Collections.Generic;

namespace Zensavex.App.Services;

/// <summary>
/// Immutable snapshot of what the New Workspace screen starts with. Every parameter after
/// StartupCommand has a default, so callers in degraded paths can pass only the first nine and get
/// cloud off, no profiles, and null option sets. Branches and SelectedBranch are passed through as
/// given, with no check that the selection appears in the list. ToLaunchOptions reads only Model,
/// Effort, Ultracode, PermissionMode, UltracodeSettingsPath, CodexLaunch and OpenCodeLaunch.
/// HarnessKind, CustomCommand, StartupCommand and the cloud fields never reach the launch payload,
/// so changing them has no effect on HarnessLaunchOptions. Null CodexLaunch or OpenCodeLaunch is
/// forwarded unchanged to HarnessLaunchOptions.From.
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
    // Free-form text typed into the workspace shell before the harness launches —
    // e.g. `direnv allow && virtualenv .venv && source .venv/bin/activate`. Empty /
    // whitespace means no startup command.
    string StartupCommand,
    // Whether this workspace can run Claude in a cloud sandbox. False is the
    // graceful-degradation default — no cloud instance configured, or the check failed.
    bool CloudAvailable = false,
    // Reason text for the "Run in cloud" toggle's tooltip when CloudAvailable is false.
    // Null/empty when the cloud option is fully available or the cause isn't worth
    // surfacing to the user.
    string CloudUnavailableReason = null,
    // Current value of the "Run in cloud" toggle.
    bool RunInCloud = false,
    // Saved Claude profiles that can be offered, or null when none can be offered.
    // ClaudeProfileId is the existing saved pick to restore, if any.
    IReadOnlyList<Zensavex.Application.Dto.ClaudeProfile> ClaudeProfiles = null,
    Guid? ClaudeProfileId = default,
    // Why the branch list is empty, surfaced in the New Workspace dialog — e.g. the repo has no
    // commits yet. Null when branches resolved or the failure cause is unknown.
    string BranchesUnavailableReason = null,
    // Whether the workspace's fetch should update the pre-created base branch.
    bool AutoUpdateBaseBranch = false,
    // Codex flag choices. Null when settings couldn't be read.
    CodexLaunchOptions CodexLaunch = null,
    // OpenCode model choices. Null when settings couldn't be read.
    OpenCodeLaunchOptions OpenCodeLaunch = null,
    // Codex CLI knowledge the New Workspace screen renders into labeled dropdowns.
    CodexCliSurface CodexSurface = null,
    // OpenCode CLI's model catalog. Null when it couldn't be obtained.
    OpenCodeCatalog OpenCodeCatalog = null,
    string DefaultBranch = null,
    // Which harness launchers may appear in the New Workspace dialog.
    EnabledHarnesses Enabled = null,
    // Default Ultracode toggle, off by default.
    bool Ultracode = false,
    // Which harness CLIs Zensavex detected on this machine.
    // Null in the degraded case.
    InstalledHarnesses Installed = null,
    // The user-set name for the Custom harness tile.
    string CustomHarnessName = null,
    // The user's per-harness default model/effort hints. Null only in
    // degraded cases where settings couldn't be read.
    HarnessDefaultHints Hints = null) {
    // Builds the per-launch payload from this record's typed components.
    public HarnessLaunchOptions ToLaunchOptions() => HarnessLaunchOptions.From(
        Model, Effort, Ultracode, PermissionMode, UltracodeSettingsPath, CodexLaunch, OpenCodeLaunch);
}
