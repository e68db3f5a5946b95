namespace Zensavex.Application.Services;

/// <summary>Well-known keys for the settings key/value store.</summary>
public static class SettingsKeys
{
    /// <summary>
    /// The key strings are the stored database keys; renaming a value orphans rows already saved
    /// under the old key.
    /// </summary>
    public const string NotificationsInboxSoundOn = "notifications.inboxSoundOn";
    public const string NotificationsInboxDesktopOn = "notifications.inboxDesktopOn";

    /// <summary>Dock (macOS) / taskbar (Windows) app-icon badge for unread inbox items. Bool; default off.</summary>
    public const string NotificationsInboxBadgeOn = "notifications.inboxBadgeOn";

    public const string HealthEnabled = "health.enabled";
    public const string HealthWorkMinutes = "health.workMinutes";
    public const string HealthBreakMinutes = "health.breakMinutes";
    public const string HealthNotifyOn = "health.notifyOn";

    public const string ExperimentalCoauthors = "experimental.coauthors";
    public const string ExperimentalIsolatedFolderSessions = "experimental.isolatedFolderSessions";
    public const string AutomationEditorSurface = "automation.editor.surface";

    public const string UiLastRepositoryId = "ui.lastRepositoryId";
    public const string UiSidebarWidth = "ui.sidebarWidth";
    public const string UiInboxListWidth = "ui.inboxListWidth";
    public const string UiGitPanelWidth = "ui.gitPanelWidth";

    /// <summary>Bool. Whether the right-hand session Properties panel is shown for git repositories. Inbox
    /// detail still collapses the panel; this controls the ordinary workspace layout.</summary>
    public const string UiWorkspacePropsVisible = "ui.workspacePropsVisible";

    /// <summary>"stable" (default) or "beta" — which GitHub release channel the app checks.</summary>
    public const string UpdateChannel = "update.channel";

    /// <summary>Bool — the one-time informed-consent confirmation that generating a PR title sends the
    /// branch diff to the external agent. Set after the user accepts the dialog once (PR draft form).</summary>
    public const string PrTitleGenerateConfirmed = "pr.titleGenerateConfirmed";

    public const string ClaudeCodePluginPromptShown = "claudeCode.pluginPromptShown";

    /// <summary>Bool (missing or unparseable = on) — opt-OUT from the rotating workspace-tip
    /// strip under the composer.</summary>
    public const string OnboardingTipsOff = "onboarding.tipsOff";

    /// <summary>Pin a tip to the fixed "Send with ⏎" strip by its stable id (General rotation tip
    /// or an alt tip from the site-local alt-tips file). The value is the tip id string. Even-lined
    /// strips don't fit the "enter" key, so the hint row shows a fixed fallback instead.</summary>
    public const string OnboardingHintTypeAndEnter = "onboarding.hint.typeAndEnter";

    /// <summary>Pin a tip to the fixed "Working… make status is off" strip by its stable id (value
    /// = the tip id string). Same even-lined fallback as the send hint.</summary>
    public const string OnboardingHintStatusOff = "onboarding.hint.statusOff";

    /// <summary>The hint keys the rotating-strip fallback must skip (the Composer's
    /// short-strip presenter consults this): a pinned tip stays only under ITS own strip, so
    /// the other strip falls back to its fixed line rather than repeating the same tip.</summary>
    public static readonly IReadOnlyList<string> OnboardingHintKeys =
        [OnboardingHintTypeAndEnter, OnboardingHintStatusOff];

    /// <summary>Bool — opt-IN master switch for the onboarding task/session setup offer: off (or
    /// missing, or survivable junk), the offer never shows and nothing background-fetches.</summary>
    public const string OnboardingSetupEligible = "onboarding.setup.eligible";

    /// <summary>The setup session's recovery state (values persisted verbatim, the working-profile
    /// convention): none / active / complete / declined / expired. Eligibility is independent — a
    /// declined or expired session can be offered again by shortcut or from settings.</summary>
    public const string OnboardingSetupState = "onboarding.setup.state";

    /// <summary>The setup session's persisted step index ("0" when missing or unparseable, and the
    /// state clamps it to the current card count). Introductory only: never clamped against
    /// user-created content, so an opt-outed tab emitting an issue cannot erase the step — recovery
    /// re-evaluates completion and shows the earliest incomplete card instead. Continuing after a
    /// restart replays the introductory confirmation (card text, hook-read issue command result, a
    /// restored restart-safe Claude tab) once; nothing is re-created, and an opted-out tab is never
    /// reopened.</summary>
    public const string OnboardingSetupStep = "onboarding.setup.step";

    /// <summary>The visible agent label ("Claude Code" / "Codex") — informational only: what the
    /// card copy says, never sent to hidden automation (values persisted verbatim, like
    /// AutomationSetupAgent).</summary>
    public const string OnboardingSetupAgent = "onboarding.setup.agent";

    /// <summary>The durable setup target: the authenticated provider account key and repository id
    /// the user chose (JSON key/repo). The current repo loses to a persisted target, so selecting a
    /// repo in the inbox can't transfer it — validity becomes "matching issue source", not
    /// immutability (identity green-edge narrows it later).</summary>
    public const string OnboardingSetupTarget = "onboarding.setup.target";

    /// <summary>The verified workspace-issue read command (JSON key/command, key as key:command:N:B)
    /// written by setup step 4: once confirmed as returning the fixture, the identity green-edge
    /// confirmation card runs exactly this command and reads the selected identity fields. Empty
    /// when scenario F issues exist → the green-edge card shows Not now only.</summary>
    public const string OnboardingSetupTask = "onboarding.setup.task";

    /// <summary>The structured supervisor result JSON for the current setup attempt (the failure
    /// ladder records codex mcp get / login status / codex exec results here). Cleared when a new
    /// attempt creates a fresh workspace.</summary>
    public const string OnboardingSetupAttempt = "onboarding.setup.attempt";

    /// <summary>Bool — the getting-started card (the start-card's "Working agents" block) was
    /// permanently removed (its ✕). The ☰ Help entry stays the single affordance and clears this to
    /// bring the card back.</summary>
    public const string OnboardingChecklistDismissed = "onboarding.checklist.dismissed";

    /// <summary>Bool (missing = on) — the "Send anonymous usage info to help improve Zensavex" opt-out.
    /// Off, the embedded Micro Crumb takes the forward_off branch (never enrolls, never ships the
    /// buffered crumb trail) and, with the internal sessions existing solely to receive crumbs, no
    /// memorable_guid app id or pseudonymous install-scope id is minted. Telemetry only: the user's
    /// agent relationships (Claude profile connections, integrations) hold their own local files and
    /// secret refs and are untouched.</summary>
    public const string ClaudeTelemetryEnabled = "claudeCode.telemetryEnabled";

    /// <summary>The plugin version the "Claude Code plugin found on disk" prompt already acted on
    /// (or declined to update). The prompt fires when the actions store's captured version
    /// differs from a non-null installed version and this value doesn't match.</summary>
    public const string ClaudeCodePluginUpdatePromptedVersion = "claudeCode.pluginUpdatePromptedVersion";

    /// <summary>Bool — the post-install "The connect plugin is installed in Codex" prompt already
    /// acted on (the Codex mirror of <see cref="ClaudeCodePluginPromptShown"/>).</summary>
    public const string CodexPluginPromptShown = "codex.pluginPromptShown";

    /// <summary>Bool — the post-install "The connect plugin is installed in OpenCode" prompt
    /// already acted on (the OpenCode mirror of <see cref="ClaudeCodePluginPromptShown"/>).</summary>
    public const string OpenCodePluginPromptShown = "opencode.pluginPromptShown";

    /// <summary>The plugin version the "OpenCode plugin found on disk" prompt already acted on
    /// (the OpenCode mirror of <see cref="ClaudeCodePluginUpdatePromptedVersion"/>).</summary>
    public const string OpenCodePluginUpdatePromptedVersion = "opencode.pluginUpdatePromptedVersion";

    /// <summary>Bool — the workspace has carried a live Codex status card at least once. Gates the
    /// one-time opt-out card: it only ever appears for someone who has actually had status working
    /// and wants it off (Settings → Working agents → On/Off → Off).</summary>
    public const string CodexStatusConfirmedAt = "codex.statusConfirmedAt";

    public const string ExternalEditorKind = "editor.kind";
    public const string ExternalEditorCustomCommand = "editor.customCommand";

    /// <summary>Who resolves a terminal built-in agent command — values: "zensavex" (the default: the
    /// agent updates itself; a version-pinned npx/uvx or other transient runner is refused) or
    /// "user" (the command you write, used as-is, pins and all). Covers both Settings → Working
    /// agents sections. One of the five settings writes Sentry's <c>authority_change</c> breadcrumb.
    /// The exact commands are listed in DOCUMENTATION "Versions and updates".</summary>
    public const string TerminalAgentCommand = "terminal.agentCommand";

    /// <summary>The harness-kind setting: persisted verbatim the same way
    /// <see cref="TerminalAgentCommand"/> is (e.g. "codex").</summary>
    public const string TerminalCustomHarnessName = "terminal.customHarnessName";

    public const string TerminalHarnessKind = "terminal.harnessKind";

    /// <summary>Whether the given working agent is enabled; the key embeds the agent kind name
    /// (e.g. "ClaudeCode" / "Codex" / "OpenCode").</summary>
    public static string TerminalHarnessEnabled(string kind) => "terminal.harness." + kind + ".enabled";

    /// <summary>The Settings → Working agents default shell (Terminal panel + new agent tabs);
    /// any row NORMALIZED through <c>TerminalShellKind.ParseOrDefault</c> (missing, stale, or invalid means the
    /// platform default), launches snap Custom→default, and <c>ApplyAll</c> persists before
    /// every push. The earlier tab-only select persisted under the same key, so the slice's new
    /// panel-follow push still means “what you last chose”. One of the five settings writes
    /// Sentry's <c>authority_change</c> breadcrumb.</summary>
    public const string TerminalDefaultShell = "terminal.defaultShell";

    /// <summary>Values persisted verbatim, like the agent-kind select (e.g. "sonnet" / "fennec").</summary>
    public const string TerminalModel = "terminal.model";

    /// <summary>Values persisted verbatim: "low" / "medium" / "high" / "xhigh" / "max" (empty = the
    /// level's own shortHand, the prior "high" default). Combined with the ultracode toggle below.</summary>
    public const string TerminalEffort = "terminal.effort";

    /// <summary>Bool row persisted fail-safe (missing, unparseable, or junk = off).
    /// "ultracode" shortHand = /ultracode = MCP-host-only aesthetic verbosity, so the flag is TOGGLE-ONLY
    /// (sent only with /mcp visible). Synchronous by design so the bare-verb path can prepend it
    /// synchronously before sending (the one documented sync bypass); it rides into the homepage payload
    /// with the launch settings so a fresh page never reads it as absent.</summary>
    public const string TerminalUltracode = "terminal.ultracode";

    /// <summary>Values persisted verbatim (e.g. "bypassPermissions" / "default" / "plan").</summary>
    public const string TerminalPermissionMode = "terminal.permissionMode";

    /// <summary>Codex panel settings. Values persist verbatim; missing or stale values use the launch defaults.</summary>
    public const string TerminalCodexModel = "terminal.codex.model";

    public const string TerminalCodexEffort = "terminal.codex.effort";

    public const string TerminalCodexSandbox = "terminal.codex.sandbox";

    public const string TerminalCodexApproval = "terminal.codex.approval";

    /// <summary>"default" or "plan" — replaces ZENSAVEX.md §10's overloaded "plan interstitial" term.</summary>
    public const string TerminalCodexMode = "terminal.codex.mode";

    /// <summary>OpenCode panel settings. Empty/missing values use OpenCode's own default model; missing
    /// or stale messages agent values do. ZENSAVEX.md and the Terminal panel must stay in sync.</summary>
    public const string TerminalOpenCodeModel = "terminal.opencode.model";

    public const string TerminalOpenCodeAgent = "terminal.opencode.agent";

    /// <summary>Google Antigravity settings: the model (values persisted verbatim, e.g. "gemini-3-flash"),
    /// the effort level (low/medium/high — only meaningful on models that have tiers), and the permission mode
    /// ("default" = --force, auto-approve tool calls; "ask" = --ask, prompt for risky ones). ZENSAVEX.md and the
    /// Terminal panel must stay in sync; the panel and the launcher read these same keys.</summary>
    public const string TerminalAntigravityModel = "terminal.antigravity.model";

    public const string TerminalAntigravityEffort = "terminal.antigravity.effort";

    public const string TerminalAntigravityMode = "terminal.antigravity.mode";

    /// <summary>Bool row: whether new agent tabs start in Claude Code on the web (<c>claude --remote</c>).
    /// A GLOBAL preference only — deliberately NOT one of the six terminal.* launch settings: it must never
    /// leak into the hidden /btw, /continue, or idle-capture launches, and it is matched exactly (listed by
    /// SettingsImportExport next to TerminalClaudeProfileId) so each new tab reads the CURRENT value.</summary>
    public const string TerminalClaudeCloud = "terminal.claudeCloud";

    /// <summary>Bool — the first-message base-branch refresh behind
    /// <c>ITerminalService.UpdateBranchOnCreate</c>: off, a new agent tab spawns straight without first
    /// running the three-way git resolver (the fetch pulls every remote branch over the network, so a
    /// slow or unreachable remote otherwise stalls the first send). Matched exactly by
    /// <c>SettingsImportExport</c> since it changes first-send behavior.
    /// Plan: <c>plans/plan-continue-workspace-branch.md</c> (Part 2).</summary>
    public const string WorkspaceUpdateBaseBranchOnCreate = "workspace.updateBaseBranchOnCreate";

    /// <summary>Bool Settings keys ratified by <c>plans/plan-workspace-cleanup.md</c> /
    /// <c>plans/plan-folder-sessions.md</c> (Idea 26a's canonical write-side SK rows). The cleanup
    /// pair: a Workspaces toggle + a days-trigger integer gating the leftover-sessions filter pill.
    /// Folder-session soft caps drive the create-time warning card.</summary>
    public const string WorkspaceLeftoverCleanupEnabled = "workspace.leftoverCleanupEnabled";
    public const string WorkspaceLeftoverCleanupDays = "workspace.leftoverCleanupDays";
    public const string FolderSessionWarnFileCount = "folderSessions.warnFileCount";
    public const string FolderSessionWarnTotalMegabytes = "folderSessions.warnTotalMegabytes";

    /// <summary>Settings → Working agents → Account: the stable GUID id of the Zensavex Claude account
    /// profile used by NEW Claude tabs ("terminal.claudeProfileId"). Missing or unknown means the
    /// Default account. Matched exactly by SettingsImportExport because it changes account identity.</summary>
    public const string TerminalClaudeProfileId = "terminal.claudeProfileId";

    /// <summary>The Claude account profile registry: one compact JSON object stored under this
    /// dedicated key — NEVER in harness-config.json (no Zensavex profile file in the repo / agent project /
    /// index). Current shape:
    /// {"version":1,"profiles":[{"id","name","sharedRoot","chromeDirectory","isolationVerified"}]} — id is a
    /// stable GUID; sharedRoot is null only for Zensavex-owned profile directories; chromeDirectory is a
    /// relative subdirectory name or null for the injected generic "Zensavex" branding. The claude-v3-step-S0
    /// script fixture still uses the earlier bundled/profile shape. The Default
    /// account is synthesized at read and never written. Profiles with secret-free connection records are
    /// refused by import.</summary>
    public const string ClaudeProfiles = "claude.profiles";

    /// <summary>Settings → Working agents → Account: the permanent, user-chosen Claude Code <c>/name</c>
    /// applied to every NEW Zensavex-started Claude Code session. Shared by every profile and independent of the
    /// Chrome branding (set empty for the generic "Zensavex" label). Bounded like a session name (64 chars, no
    /// line break) and enforced on both sides — the setter and the launch read — because it reaches Claude
    /// Code on the spawn line. Matched exactly by SettingsImportExport.</summary>
    public const string ClaudeDefaultProfileName = "claude.defaultProfileName";

    /// <summary>Recognition-only shared Claude account email used for Zensavex-created Chrome shortcut labels.</summary>
    public const string ClaudeDefaultProfileAccountEmail = "claude.defaultProfileAccountEmail";

    /// <summary>Human-facing shared Claude account label, usually the Claude organization name.</summary>
    public const string ClaudeDefaultProfileAccountLabel = "claude.defaultProfileAccountLabel";

    /// <summary>Relative Chrome branding subdirectory under the Zensavex installation's Claude shared branding. Empty or the legacy
    /// slash-shaped "Zensavex/Shared" value means the generic injected "Zensavex" profile.</summary>
    public const string ClaudeDefaultProfileChromeDirectory = "claude.defaultProfileChromeDirectory";

    public const string ClaudeProfilesIsolationVerified = "claude.profiles.isolationVerified";

    /// <summary>Key PREFIX for the per-repo pull.ff strategy: the full key is
    /// "pull.strategy.&lt;repository id&gt;" and the value is verbatim one of ff / ff-only / merge /
    /// rebase (empty = reaps the row / follow global). Matched exactly by SettingsImportExport.</summary>
    public const string PullStrategyPrefix = "pull.strategy.";

    /// <summary>
    /// Guid's default format is "D", so for example
    /// "pull.strategy.3f2504e0-4f89-11d3-9a0c-0305e82c3301".
    /// </summary>
    public static string PullStrategyFor(Guid repositoryId) => PullStrategyPrefix + repositoryId;

    /// <summary>Launch bar for the issue-status Claude check (off / home / everywhere). Each per-provider
    /// policy scopes it — the false-green defense (DOCUMENTATION "Claude activity in the Issue column").</summary>
    public const string IssueStatusSurfaceLaunch = "launch";

    /// <summary>PR/MR + inbox bar for the issue-status Claude check (off / here / repo / everywhere).</summary>
    public const string IssueStatusSurfacePr = "pr";

    public const string DiagnosticsOfferCrashReports = "diagnostics.offerCrashReports";

    public static string AgentStatusDeclined(string kind) => "agents." + kind + ".statusDeclined";

    public static string AgentStatusSetup(string kind) => "agents." + kind + ".statusSetup";

    public static string AgentLastCheck(string kind) => "agents." + kind + ".lastCheck";

    /// <summary>The per-provider issue-status mode/target row keys, scoped by CONNECTION (not the provider
    /// family) and spelled verbatim — the canonical
    /// <c>issue.status.&lt;surface&gt;.{mode|target}.&lt;integrationAccountId&gt;</c> shape pinned by the
    /// PR-activity canon (a narrower-reading family would silently keep ghost rows alive via the caboose).</summary>
    public static string IssueStatusModeFor(string surface, Guid integrationAccountId)
        => $"issue.status.{surface}.mode.{integrationAccountId:D}";

    public static string IssueStatusTargetFor(string surface, Guid integrationAccountId)
        => $"issue.status.{surface}.target.{integrationAccountId:D}";

    /// <summary>Which work-item types to hide (never delete) in a GitHub inbox, per integration account,
    /// persisted verbatim: "issues" / "prs" / "issues,prs". Missing or empty means nothing is hidden.
    /// Per account — the same gesture recurs across a user's personal and org accounts, and an organisation
    /// that uses Issues not at all must not hide some other organisation work.</summary>
    public static string InboxHiddenIssueTypesFor(Guid integrationAccountId)
        => $"inbox.hiddenTypes.{integrationAccountId:D}";

    /// <summary>Bool (missing or junk = off): keep GitHub sub-issues out of the inbox, per integration
    /// account. Orthogonal to any type filter. Split from <c>InboxHiddenIssueTypesFor</c> — one
    /// SettingsService method has exactly one [SettingsKey], so every consumer (migration, import/export,
    /// reset) is written against both keys.</summary>
    public static string InboxHideSubtasksFor(Guid integrationAccountId)
        => $"inbox.hideSubtasks.{integrationAccountId:D}";

    /// <summary>Automation workflows' Start with mruAgent picks land on its own key (its own ZENSAVEX.md §10
    /// key row, shipping unset), never the panel's terminal.* keys. Missing or unknown falls back the
    /// same way the panel rows do (landed kind → Claude; bare-name resolution → the home stack fallback).</summary>
    public static string AutomationWorkflowStartFor(string workflowId)
        => "automation.workflow." + workflowId + ".start";

    public static string AutomationWorkflowBackgroundFor(string workflowId)
        => "automation.workflow." + workflowId + ".background";

    /// <summary>Settings → Automation → Setup: the agent the setup actions spawn with ("claude" /
    /// "codex"); missing or unknown means the agent that fronts the connection's provider.</summary>
    public const string AutomationSetupAgent = "automation.setup.agent";

    /// <summary>The model each setup action's NEW tab spawns with (picks write only the agent's own
    /// key, so switching agents falls back to that agent's own saved default. Claude's is also the
    /// fallback written on apply so that the MCP bridge can never prompt.</summary>
    public const string AutomationSetupClaudeModel = "automation.setup.claudeModel";
    public const string AutomationSetupCodexModel = "automation.setup.codexModel";

    /// <summary>The Claude profile (a
    /// <c>ClaudeProfileRegistry</c> stable id string) the setup actions' NEW tabs spawn against.</summary>
    public const string AutomationSetupClaudeProfile = "automation.setup.claudeProfileId";

    /// <summary>The connected Telegram chat's stable id ("telegram:chat:&lt;id&gt;" — survives renames).
    /// Empty means setup or the resync has not locked onto a chat yet.</summary>
    public const string AutomationTelegramChatId = "automation.telegram.chatId";

    /// <summary>The connected chat's display title ("private" for direct messages). The one place
    /// allowed to hold a person's name outside their TOTP-encrypted connection.</summary>
    public const string AutomationTelegramChatTitle = "automation.telegram.chatTitle";

    /// <summary>The authenticated senders allowed into the inbox, as a JSON array where the FIRST
    /// entry is the connector's own account (outbound send identity). Empty = not connected.</summary>
    public const string AutomationTelegramAllowedUserIds = "automation.telegram.allowedUserIds";

    /// <summary>The connected bot's @username, for the deep link and the confirmation line
    /// (also placed into the TOTP blob at connect time — the sidecar is never load-bearing).</summary>
    public const string AutomationTelegramBotUsername = "automation.telegram.botUsername";

    /// <summary>The connected bot's account id — locks the connection to one bot so a blob belonging
    /// to another authenticated app can't be mixed in.</summary>
    public const string AutomationTelegramBotId = "automation.telegram.botId";

    /// <summary>Bot language (Telegram's ISO-639 code, lowercased) — set by the Telegram sheet's
    /// language picker via setMyCommands (the ONLY Bot API method that accepts a language).
    /// Empty = the top-level command menu (shown to everyone, any client locale); a code = the
    /// command menu Telegram serves where the client's language resolves to that code.</summary>
    public const string AutomationTelegramLanguage = "automation.telegram.language";
}
