/*
 * Declares the enums the settings view models use for check and row states, update status, panes,
 * refresh requests, search gates, link targets, connection dots and dialog phases, plus an
 * interface for view models that can ask to close.
 */
using System;
using Zensavex.App.Services;
using Zensavex.App.ViewModels.Onboarding;
using Zensavex.Domain;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

public enum AgentCheckState
{
    NeverChecked,
    Checking,
    Checked,
    Failed
}

internal enum AgentRowState
{
    Waiting,
    Done,
    Failed
}

public enum AgentStatusUpdates
{
    Unknown,
    Off,
    On,
    Unconfirmed,
    Outdated,
    Unsupported,
    Terminal
}

public enum SettingsPane
{
    Account,
    Agents,
    Integrations,
    Git,
    Workspaces,
    Notifications,
    General,
    Automation,
    About
}

/// <summary>
/// Each member is a distinct power of two, so several can be combined in one value: Health |
/// AgentOptions is 5, and None (0) asks for nothing.
/// </summary>
[Flags]
public enum SettingsRefresh
{
    None = 0,
    Health = 1,
    Badge = 2,
    AgentOptions = 4,
    ClaudeTelemetry = 8,
    Onboarding = 16,
    Inbox = 32,
    Accounts = 64,
    ClaudeProfiles = 128,
    AgentStatus = 256,
    Experimental = 512
}

public enum SettingsSearchGate
{
    None,
    CliRepair,
    StoredTokens,
    NotConnected,
    NoAccounts,
    Telegram,
    ZensavexServer,
    ZensavexAccount,
    DevelopmentBuild,
    IsolatedFolderSessions,
    AnyProviderKnown
}

public enum SettingsLinkTarget
{
    BreakReminders,
    Automation,
    ZensavexAccount,
    Updates
}

public enum AboutUpdateState
{
    NotChecked,
    Checking,
    UpToDate,
    Available,
    Failed,
    Unsupported
}

public enum ZensavexAccountActionKind
{
    SignIn,
    CheckForUpdates
}

public enum ConnectionStatusDot
{
    None,
    Ok,
    Pending,
    Problem
}

public enum JiraConnectPhase
{
    Idle,
    Verifying,
    Saving
}

public enum ReportDialogState
{
    Preparing,
    Ready,
    Sending,
    Sent,
    Failed
}

public interface IClosableViewModel
{
    /// <summary>
    /// The property is nullable and settable, so whoever hosts the view model can attach the close
    /// action; while it is null, there is nothing to call.
    /// </summary>
    Action? RequestClose { get; set; }
}
