using System;
using System.Collections.Generic;

namespace Zensavex.Application.Services;

public static class SettingsKeys
{
    /// <summary>
    /// Built from the harness kind, so one key exists per kind, for example
    /// "terminal.harness.codex.enabled".
    /// </summary>
    public static string TerminalHarnessEnabled(string kind) => $"terminal.harness.{kind}.enabled";
    public const string NotificationsInboxSoundOn = "notifications.inboxSoundOn";
    public const string NotificationsInboxDesktopOn = "notifications.inboxDesktopOn";
    public const string NotificationsInboxBadgeOn = "notifications.inboxBadgeOn";
    public const string HealthEnabled = "health.enabled";
    public const string HealthWorkMinutes = "health.workMinutes";
    public const string HealthBreakMinutes = "health.breakMinutes";
    public const string HealthNotifyOn = "health.notifyOn";
    public const string ExperimentalCoauthors = "experimental.coauthors";
    public const string ExperimentalAutomation = "experimental.automation";
    public const string AutomationEditorSurface = "automation.editor.surface";
    public const string UiLastRepositoryId = "ui.lastRepositoryId";
    public const string UiSidebarWidth = "ui.sidebarWidth";
    public const string UiInboxListWidth = "ui.inboxListWidth";
    public const string UiGitPanelWidth = "ui.gitPanelWidth";
    public const string UiWorkspacePropsVisible = "ui.workspacePropsVisible";
    public const string UpdateChannel = "update.channel";
    public const string PrTitleGenerateConfirmed = "pr.titleGenerateConfirmed";
    public const string ClaudeCodePluginPromptShown = "claudeCode.pluginPromptShown";
    public const string OnboardingTipsOff = "onboarding.tipsOff";
    public const string OnboardingHintTypeAndEnter = "onboarding.hint.typeAndEnter";
    public const string OnboardingHintStatusOff = "onboarding.hint.statusOff";

    /// <summary>
    /// Grouped so all onboarding hints can be handled together; a new hint key must be added here
    /// as well.
    /// </summary>
    public static readonly IReadOnlyList<string> OnboardingHintKeys = new[]
    {
        OnboardingHintTypeAndEnter, OnboardingHintStatusOff,
    };
    public const string ClaudeTelemetryEnabled = "claudeCode.telemetryEnabled";
    public const string ClaudeCodePluginUpdatePromptedVersion = "claudeCode.pluginUpdatePromptedVersion";
    public const string CodexPluginPromptShown = "codex.pluginPromptShown";
    public const string OpenCodePluginPromptShown = "opencode.pluginPromptShown";
    public const string OpenCodePluginUpdatePromptedVersion = "opencode.pluginUpdatePromptedVersion";
    public const string ExternalEditorKind = "editor.kind";
    public const string ExternalEditorCustomCommand = "editor.customCommand";
    public const string TerminalAgentCommand = "terminal.agentCommand";
    public const string TerminalCustomHarnessName = "terminal.customHarnessName";
    public const string TerminalHarnessKind = "terminal.harnessKind";
    public const string TerminalDefaultShell = "terminal.defaultShell";
    public const string TerminalModel = "terminal.model";
    public const string TerminalEffort = "terminal.effort";
    public const string TerminalUltracode = "terminal.ultracode";
    public const string TerminalPermissionMode = "terminal.permissionMode";
    public const string TerminalCodexModel = "terminal.codex.model";
    public const string TerminalCodexEffort = "terminal.codex.effort";
    public const string TerminalCodexSandbox = "terminal.codex.sandbox";
    public const string TerminalCodexApproval = "terminal.codex.approval";
    public const string TerminalCodexMode = "terminal.codex.mode";
    public const string TerminalOpenCodeModel = "terminal.opencode.model";
    public const string TerminalOpenCodeAgent = "terminal.opencode.agent";
    public const string TerminalClaudeCloud = "terminal.claudeCloud";
    public const string WorkspaceUpdateBaseBranchOnCreate = "workspace.updateBaseBranchOnCreate";
    public const string WorkspaceLeftoverCleanupEnabled = "workspace.leftoverCleanupEnabled";
    public const string WorkspaceLeftoverCleanupDays = "workspace.leftoverCleanupDays";
    public const string FolderSessionWarnFileCount = "folderSessions.warnFileCount";
    public const string FolderSessionWarnTotalMegabytes = "folderSessions.warnTotalMegabytes";
    /// <summary>Id of the <c>AiProfile</c> the next Claude launch is seeded under (workspace-sticky).</summary>
    public const string TerminalClaudeProfileId = "terminal.claudeProfileId";
    /// <summary>
    /// Stored key strings are persisted in the database; renaming a value orphans existing user
    /// settings.
    /// </summary>
    public const string ClaudeProfiles = "claude.profiles";
    public const string ClaudeDefaultProfileName = "claude.defaultProfileName";
    //
    // CAPTURED EMAIL: the account that last came up under this profile, pinned so the
    // sidecar / title bar can show "account X" without re-reading the dir on every render.
    //
    // An email address is identity, not preference — importing someone else's onto this
    // machine would label the profile dir as theirs.
    public const string ClaudeDefaultProfileAccountEmail = "claude.defaultProfileAccountEmail";

    /// <summary>
    /// The full account label under the default profile (e.g. <c>Org (email)</c>) — the form
    /// Claude's OWN account picker shows, captured off the login screen by the in-VT welcome
    /// watcher (a plain colon line with just the email, e.g. <c>alice@example.com:</c>).
    /// The composer model picker labels the default entry from this (falling back to the
    /// email once an email-only capture overwrote a fuller one); empty until that pick
    /// happens.  Same not-exported / identity rule as the email key above.
    /// </summary>
    public const string ClaudeDefaultProfileAccountLabel = "claude.defaultProfileAccountLabel";

    /// <summary>
    /// One-shot flag: at least one named profile has proven it isolates this machine's
    /// default-profile login (the reconciler cleared a captured email/label on account-UUID
    /// drift).  Re-arms confirmation for the next switch-without-login, which the switch-time
    /// re-capture would otherwise mask.  NOT exported — it describes this machine's state.
    /// </summary>
    public const string ClaudeProfilesIsolationVerified = "claude.profiles.isolationVerified";

    /// <summary>
    /// Prefix for the per-repository pull-strategy flag (append the repository id):
    /// <c>pull -r</c> when present and not "false", plain <c>pull</c> when "false", the global
    /// preference (<see cref="GitPreferences.PullStrategy"/>) when absent.
    /// </summary>
    public const string PullStrategyPrefix = "pull.strategy.";

    /// <summary>
    /// Guid.ToString() uses the "D" format, e.g.
    /// "pull.strategy.0f8fad5b-d9cb-469f-a165-70867728950e".
    /// </summary>
    public static string PullStrategyFor(Guid repositoryId) => PullStrategyPrefix + repositoryId.ToString();

    /// <summary>
    /// Value store key prefix for the work-item account's "Issue status" mode (append "." so the
    /// script id is a suffix): <c>IssueStatusModes.Off</c>,
    /// <c>IssueStatusModes.PlatformGated</c> or <c>IssueStatusModes.Always</c>.  Keys are per
    /// script (<see cref="IssueStatusSurfaceLaunch"/> / <see cref="IssueStatusSurfacePr"/>) × per
    /// account.
    /// </summary>
    public const string IssueStatusSurfaceLaunch = "launch";
    /// <summary>
    /// These two values become a key segment through IssueStatusModeFor and IssueStatusTargetFor,
    /// so changing them orphans stored modes and targets.
    /// </summary>
    public const string IssueStatusSurfacePr = "pr";

    /// <summary>
    /// "D" is hyphenated lowercase, matching PullStrategyFor, e.g.
    /// "issue.status.pr.mode.0f8fad5b-d9cb-469f-a165-70867728950e".
    /// </summary>
    public static string IssueStatusModeFor(string surface, Guid integrationAccountId) =>
        $"issue.status.{surface}.mode.{integrationAccountId:D}";

    /// <summary>Workflow/status catalog id for "move the work item to In&nbsp;Progress", or empty for "don't change it".</summary>
    public static string IssueStatusTargetFor(string surface, Guid integrationAccountId) =>
        $"issue.status.{surface}.target.{integrationAccountId:D}";

    /// <summary>Value store key prefix for the per-account inbox issue-type hide mask (append "." so the account id is a suffix).</summary>
    public static string InboxHiddenIssueTypesFor(Guid integrationAccountId) =>
        $"inbox.hiddenTypes.{integrationAccountId:D}";

    /// <summary>
    /// Value store key for the per-account inbox "hide subtasks" switch (append the account id
    /// after a dot): on, the inbox shows the disjoint tree — each subtask under its parent,
    /// text filters keeping the ancestor chain.
    /// </summary>
    public static string InboxHideSubtasksFor(Guid integrationAccountId) =>
        $"inbox.hideSubtasks.{integrationAccountId:D}";

    /// <summary>
    /// Value store key for one workflow's "start on file open" flag (append "." then the
    /// workflow id): "true" runs the workflow when its tree is opened in a terminal.  Reads and
    /// writes go through <c>IWorkflowOpenTriggerStore</c>.
    /// </summary>
    public static string AutomationWorkflowStartFor(string workflowId) => "automation.workflow." + workflowId + ".start";

    /// <summary>
    /// Value store key for one workflow's "run as background job" flag: "true" spawns a real
    /// shell job per run instead of typing into the terminal.  Reads and writes go through
    /// <c>IWorkflowOpenTriggerStore</c>.
    /// </summary>
    public static string AutomationWorkflowBackgroundFor(string workflowId) =>
        "automation.workflow." + workflowId + ".background";

    /// <summary>
    /// Telegram keys below hold identifiers for the linked chat and bot; allowed user ids are kept
    /// as a single stored string.
    /// </summary>
    public const string DiagnosticsOfferCrashReports = "diagnostics.offerCrashReports";
    public const string AutomationTelegramChatId = "automation.telegram.chatId";
    public const string AutomationTelegramChatTitle = "automation.telegram.chatTitle";
    public const string AutomationTelegramAllowedUserIds = "automation.telegram.allowedUserIds";
    /// <summary>
    /// The linked bot's @username (no @), filled in by Telegram's getMe.  Needed to recognise
    /// bot-targeted `/cmd@ThisBot` Telegram's group privacy mode forwards.
    /// </summary>
    public const string AutomationTelegramBotUsername = "automation.telegram.botUsername";
    public const string AutomationTelegramBotId = "automation.telegram.botId";
    public const string AutomationTelegramLanguage = "automation.telegram.language";
}
