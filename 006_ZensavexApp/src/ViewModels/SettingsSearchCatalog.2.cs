/*
 * Holds a fixed, searchable list of settings items, each tying a settings pane, a display title, a
 * breadcrumb trail and an anchor name to a string of extra search keywords. Matching is per entry:
 * a query passes when every space-separated token appears, ignoring case, somewhere in the entry's
 * title, breadcrumb or keywords. Ranking then compares the whole trimmed query with the title
 * alone, so keyword-only hits sort after title hits. The optional flags and the anchor travel with
 * each entry but neither matching nor ranking reads them.
 */
using Zensavex.App.Services;

namespace Zensavex.App.ViewModels;

/// <summary>
/// A positional record, so two entries with the same field values compare equal. The trailing
/// optional parameters default to null or false, so most catalog rows pass only the first five
/// values. Anchor is not unique: two rows below share "ClaudeProfilesSection".
/// </summary>
public sealed record SettingsSearchEntry(
    SettingsPane Pane,
    string Title,
    string Breadcrumb,
    string Anchor,
    string Keywords,
    GitSettingsTab? GitTab = null,
    bool DebugOnly = false,
    bool WindowsOnly = false,
    bool? GitGlobalScope = null,
    bool RepositoryOnly = false)
{
    /// <summary>
    /// The query is split only on the space character, and RemoveEmptyEntries drops the gaps left
    /// by repeated spaces. An empty or all-space query yields zero tokens, and All over nothing is
    /// true, so every entry matches it. Tokens are plain substrings, so "git pull" matches "Pull
    /// strategy" because both words occur in its keywords, and "sig" matches "Commit signing"
    /// through "signing".
    /// </summary>
    public bool Matches(string query) =>
        query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .All(token => $"{Title} {Breadcrumb} {Keywords}".Contains(token, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Lower is closer. The query is trimmed but not split, and only Title is consulted. Exact
    /// title equality, ignoring case, gives 0, a title substring gives 1, and anything else gives
    /// 2. For example, "ssh key" gives 0 for "SSH key", while "key" gives 1 for "SSH key" and 2 for
    /// "Commit signing", which only matches through its keywords. An empty query gives 1 for every
    /// non-empty title, because Contains("") is true.
    /// </summary>
    public int Rank(string query) => Title.Equals(query.Trim(), StringComparison.OrdinalIgnoreCase)
        ? 0
        : Title.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase)
            ? 1
            : 2;
}

internal static class SettingsSearchCatalog
{
    /// <summary>
    /// readonly fixes only the array reference; the elements themselves can still be replaced. The
    /// order here is the order readers of the array get before any ranking is applied. Breadcrumbs
    /// nest with "›", for example "General › About &amp; diagnostics". Each Git-pane row names the
    /// GitSettingsTab it lives on. Rows marked WindowsOnly or RepositoryOnly carry those flags for
    /// whoever filters the list, since Matches does not check them.
    /// </summary>
    public static readonly SettingsSearchEntry[] Entries =
    [
        new(SettingsPane.Agents, "Claude Code", "Agents", "ClaudeAgentSection", "available workspace picker harness status plugin hooks uninstall remove"),
        new(SettingsPane.Agents, "Codex", "Agents", "CodexAgentSection", "openai available workspace picker harness status plugin hooks uninstall remove"),
        new(SettingsPane.Agents, "OpenCode", "Agents", "OpenCodeAgentSection", "available workspace picker harness status plugin hooks uninstall remove"),
        new(SettingsPane.Agents, "Custom agent command", "Agents", "CustomAgentSection", "terminal startup shell harness command name rename label picker menu"),
        new(SettingsPane.Agents, "Claude usage", "Agents › Claude Code", "ClaudeUsageSetting", "telemetry local tokens cost totals statusline privacy usage"),
        new(SettingsPane.Agents, "Usage statusline", "Agents › Claude Code", "ClaudeStatuslineSetting", "status line model context rate limit limits enable workspace properties"),
        new(SettingsPane.Agents, "Claude profiles", "Agents › Claude Code", "ClaudeProfilesSection", "account login sign in rename work"),
        new(SettingsPane.Agents, "Default profile name", "Agents › Claude Code › Claude profiles", "ClaudeProfilesSection", "rename default terminal profile"),
        new(SettingsPane.Agents, "Agent not installed", "Agents", "ClaudeAgentCard", "install cli missing not installed claude codex opencode"),
        new(SettingsPane.Agents, "Agent status and zensavex CLI", "Agents", "AgentStatusSection", "status integrations path plugin hooks install update repair"),
        new(SettingsPane.Integrations, "Connected accounts", "Accounts", "AccountsSection", "integrations github gitlab jira azure devops linear youtrack provider token pat scope scopes permissions"),
        new(SettingsPane.Git, "Commit identity", "Git › Identity", "GitIdentitySection", "git user name email author global repository override", GitSettingsTab.Identity),
        new(SettingsPane.Git, "Commit signing", "Git › Identity", "GitSigningSection", "gpg ssh key sign signature format global repository", GitSettingsTab.Identity),
        new(SettingsPane.Git, "Repository identity override", "Git › Identity", "GitLocalIdentitySection", "git user name email author local this repository", GitSettingsTab.Identity, RepositoryOnly: true),
        new(SettingsPane.Git, "Repository signing override", "Git › Identity", "GitLocalSigningSection", "gpg ssh key sign signature format local this repository", GitSettingsTab.Identity, RepositoryOnly: true),
        new(SettingsPane.Git, "Pull strategy", "Git › Behavior", "PullStrategySetting", "git pull rebase merge interactive", GitSettingsTab.Behavior),
        new(SettingsPane.Git, "Line endings", "Git › Behavior", "LineEndingsSetting", "git core autocrlf crlf lf input", GitSettingsTab.Behavior),
        new(SettingsPane.Git, "Credential helper", "Git › Behavior", "GitCredentialHelperSetting", "credential helper manager storage osxkeychain", GitSettingsTab.Behavior),
        new(SettingsPane.Git, "Advanced Git configuration", "Git › Behavior", "GitAdvancedSection", "git config all keys aliases set unset", GitSettingsTab.Behavior),
        new(SettingsPane.Git, "Git authentication", "Git › Authentication", "GitAuthenticationSection", "credentials credential ssh key token pat https host remote", GitSettingsTab.Authentication),
        new(SettingsPane.Git, "HTTPS tokens", "Git › Authentication", "GitHttpsTokensSection", "personal access token pat https host remote password credentials", GitSettingsTab.Authentication),
        new(SettingsPane.Git, "SSH key", "Git › Authentication", "GitSshKeySection", "ssh private key identity file credentials", GitSettingsTab.Authentication),
        new(SettingsPane.Notifications, "Inbox notifications", "Notifications", "InboxNotificationsSection", "desktop sound badge app icon count unread"),
        new(SettingsPane.TaskAutomation, "Inbox filters", "Inbox & tasks", "InboxFiltersSection", "hide hidden exclude type epic epics feature subtask subtasks sub-issue sub task"),
        new(SettingsPane.TaskAutomation, "Task status rules", "Inbox & tasks", "TaskStatusSection", "automation issue transition progress review workspace pr offer ask remember reset"),
        new(SettingsPane.Workspaces, "Pull base branch", "Workspaces › Creation", "WorkspaceCreationSection", "advanced workspace create fetch fast forward update stale"),
        new(SettingsPane.Workspaces, "Terminal shell", "Workspaces", "WorkspaceShellSetting", "powershell pwsh cmd windows", WindowsOnly: true),
        new(SettingsPane.Workspaces, "Leftover folder cleanup", "Workspaces", "WorkspaceCleanupSection", "delete disk space retention days folders"),
        new(SettingsPane.Workspaces, "Folder session size warning", "Workspaces", "FolderSessionLimitsSection", "folder session large size files megabytes mb gigabytes limit threshold copy warning"),
        new(SettingsPane.General, "External editor", "General", "EditorSetting", "default vscode visual studio code sublime custom command path"),
        new(SettingsPane.General, "Getting-started tips", "General", "TipsSetting", "onboarding hints reset help"),
        new(SettingsPane.General, "Break reminders", "General", "BreakRemindersSection", "health rest work intervals pause pomodoro timer notification eyes posture"),
        new(SettingsPane.General, "Experimental features", "General", "ExperimentsSection", "advanced co-authors automation workflow"),
        new(SettingsPane.General, "About & diagnostics", "General", "DiagnosticsSection", "diagnostics crash report problem logs version about"),
        new(SettingsPane.General, "Crash report offer", "General › About & diagnostics", "CrashReportOfferSetting", "diagnostics crash report unexpectedly closed quit offer send"),
        new(SettingsPane.General, "Report a problem", "General › About & diagnostics", "ReportProblemButton", "bug feedback issue support send logs"),
    ];
}
