/*
 * Builds the settings search catalogue as an ordered stream of SettingsSearchEntry records, each
 * naming a pane, a display title, a breadcrumb address, a target anchor and a keyword string,
 * sometimes with a gate, provider key, account id or description. Build is a lazy iterator, so the
 * provider table and AgentCatalog.Agents are read only while a caller enumerates it. Entries takes
 * one snapshot at type initialisation, outside a repository and with no accounts. A caller that
 * needs repository wording or per-account cards calls Build again with its own arguments.
 */
using Zensavex.App.Services;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The static search catalogue behind settings search: every searchable
/// setting, with where it lives, for matching, scoring, and hit descriptions.
/// A setting is labelled by its heading or control label as the view shows it.
/// </summary>
internal static class SettingsSearchCatalog
{
    /// <summary>
    /// The two headings of the Git sign-in section. Build picks one per call, and the same string
    /// then titles the section and prefixes its children's addresses.
    /// </summary>
    internal const string SignInTitle = "Sign-in to servers";
    internal const string RepositorySignInTitle = "Global sign-in defaults";

    /// <summary>
    /// Because this is an iterator, nothing below runs until enumeration starts. Each enumeration
    /// re-reads AgentCatalog.Agents and filters the given accounts again, so callers get the
    /// current state rather than a cached list. A null accounts list fails only when enumeration
    /// reaches the first provider, through Where, and not at the call.
    /// </summary>
    public static IEnumerable<SettingsSearchEntry> Build(
        bool fromRepository, IReadOnlyList<SettingsSearchAccount> accounts)
    {
        // The title is chosen once so the section card and its three child cards can't disagree.
        // For example, fromRepository true gives the heading "Global sign-in defaults", and the
        // children's address becomes "Git › Global sign-in defaults".
        string signIn = fromRepository ? RepositorySignInTitle : SignInTitle;
        string signInAddress = $"Git › {signIn}";

        // Zensavex account
        yield return new SettingsSearchEntry(SettingsPane.Account, "Zensavex account",
            "Zensavex account", "ZensavexAccountSection",
            "sign in out log in login logout email zensavex cloud iphone ios mobile account profile devices",
            Gate: SettingsSearchGate.ZensavexAccount);

        // Agents
        yield return new SettingsSearchEntry(SettingsPane.Agents, "Claude Code",
            "Agents", "ClaudeAgentSection",
            "available workspace picker harness status updates plugin hooks uninstall remove offer");
        // The fixed agent cards share most of their keywords and differ only by vendor words, such
        // as "openai" here, so a vendor search lands on the right agent section.
        yield return new SettingsSearchEntry(SettingsPane.Agents, "Codex",
            "Agents", "CodexAgentSection",
            "openai available workspace picker harness status updates plugin hooks uninstall remove offer");
        yield return new SettingsSearchEntry(SettingsPane.Agents, "OpenCode",
            "Agents", "OpenCodeAgentSection",
            "available workspace picker harness status updates plugin hooks uninstall remove offer");
        yield return new SettingsSearchEntry(SettingsPane.Agents, "Antigravity",
            "Agents", "AntigravityAgentSection",
            "google gemini agy antigravity available workspace picker harness status offer");
        // Each catalogue card matches by name as well, so its name, vendor and
        // executable all land on the section. Emitted only when the catalogue has
        // agents, in the catalogue's own order.
        if (AgentCatalog.Agents.Count > 0)
            yield return new SettingsSearchEntry(SettingsPane.Agents, "More agents",
                "Agents", "MoreAgentsSection",
                "other catalogue catalog available workspace picker harness install offer " +
                string.Join(' ', AgentCatalog.Agents.SelectMany(agent => new[] { agent.Name, agent.Vendor, agent.Executable })));
        // The catalogue block above joins name, vendor and executable per agent after the
        // literal's trailing space. Two agents would append six words, keeping a word boundary
        // between "offer" and the first name.
        yield return new SettingsSearchEntry(SettingsPane.Agents, "Custom command",
            "Agents", "CustomAgentSection",
            "custom agent terminal startup shell harness command name rename label picker menu");
        // These three cards live under the Claude Code card, so their address is one level deeper
        // than the agent cards while the pane stays Agents.
        yield return new SettingsSearchEntry(SettingsPane.Agents, "Exact tokens and cost",
            "Agents › Claude Code", "ClaudeUsageSetting",
            "telemetry local totals privacy claude usage");
        yield return new SettingsSearchEntry(SettingsPane.Agents, "Usage in the workspace panel",
            "Agents › Claude Code", "ClaudeStatuslineSetting",
            "status line statusline model context rate limit limits enable workspace properties");
        yield return new SettingsSearchEntry(SettingsPane.Agents, "Claude accounts",
            "Agents › Claude Code", "ClaudeProfilesSection",
            "account profile profiles login sign in rename work chrome browser extension claude in chrome");
        // This shares its anchor with Claude accounts, so a jump lands on the same section; only
        // the deeper address and the narrower keywords tell the two apart.
        yield return new SettingsSearchEntry(SettingsPane.Agents, "Default account name",
            "Agents › Claude Code › Claude accounts", "ClaudeProfilesSection",
            "rename default terminal profile");
        // The keywords name every agent, but the jump anchor is the Claude card, so any of those
        // names leads there.
        yield return new SettingsSearchEntry(SettingsPane.Agents, "Agent not installed",
            "Agents", "ClaudeAgentCard",
            "install cli missing not installed claude codex opencode antigravity agy");
        // The gate is only recorded here; Build never evaluates gates, so every gated entry is
        // always emitted and filtering is left to the consumer.
        yield return new SettingsSearchEntry(SettingsPane.Agents, "Repair the zensavex CLI",
            "Agents", "AgentStatusSection",
            "status updates integrations path plugin hooks install shadowed stale link",
            Gate: SettingsSearchGate.CliRepair);

        // Accounts
        yield return new SettingsSearchEntry(SettingsPane.Integrations, "Connected accounts",
            "Accounts", "AccountsSection",
            "integrations github gitlab jira azure devops linear youtrack provider scope scopes permissions");
        // Providers is a static readonly field declared above Entries, so its initializer runs
        // first. Moving Entries above it would make this loop see null while the type initialises.
        foreach (var provider in Providers)
        {
            // The anchor appends "Provider" to Section rather than Name because Name may contain
            // spaces. For example, "Azure DevOps" uses Section "AzureDevOps" and yields
            // "AzureDevOpsProvider".
            yield return new SettingsSearchEntry(SettingsPane.Integrations, provider.Name,
                "Accounts", $"{provider.Section}Provider",
                $"account accounts connect integration manage {provider.Keywords}",
                ProviderKey: provider.Key);
            // Matching is an exact, case-sensitive string comparison on the provider key. An
            // account whose key matches no row in Providers produces no cards at all, and several
            // accounts on one provider each get their own three cards.
            foreach (var account in accounts.Where(a => a.ProviderKey == provider.Key))
            {
                // Computed once and shared by the three cards below, so they all sit under the
                // same account breadcrumb, such as "Accounts › GitHub › work".
                string address = $"Accounts › {provider.Name} › {account.Name}";
                // The title joins the account name and credential with a space, so both appear as
                // one searchable heading. The jump still targets the shared accounts section, with
                // AccountId picking out the account.
                yield return new SettingsSearchEntry(SettingsPane.Integrations, $"{account.Name} {account.Credential}",
                    address, "AccountsSection",
                    "token pat key replace refused denied access sync now remove account credentials",
                    ProviderKey: provider.Key, AccountId: account.Id);
                // This uses the same vocabulary constant as the aggregate card after the loop. A
                // change to that constant affects both the per-account and the account-free cards.
                yield return new SettingsSearchEntry(SettingsPane.Integrations, "Inbox filters",
                    address, "InboxFiltersSection", InboxFiltersKeywords,
                    ProviderKey: provider.Key, AccountId: account.Id);
                // The per-account title is "Task status", while the aggregate card is "Task status
                // rules". Results can therefore show both for the same words, distinguished by
                // their address.
                yield return new SettingsSearchEntry(SettingsPane.Integrations, "Task status",
                    address, "TaskStatusSection", TaskStatusKeywords,
                    ProviderKey: provider.Key, AccountId: account.Id);
            }
            // Last: typing a provider name also offers Connect as a jump target.
            yield return new SettingsSearchEntry(SettingsPane.Integrations, $"{provider.Name} {provider.Example}",
                $"Accounts › {provider.Name} › Connect", $"{provider.Section}ConnectForm",
                $"token pat key connect add account sign in permissions scopes",
                ProviderKey: provider.Key, Gate: SettingsSearchGate.NotConnected);
        }
        // The policy vocabulary appears whether or not any account is connected:
        // settings are findable before integrations. These aggregate cards carry
        // no provider or account, so a jump opens the section.
        yield return new SettingsSearchEntry(SettingsPane.Integrations, "Inbox filters", "Accounts",
            "InboxFiltersSection", InboxFiltersKeywords, Gate: SettingsSearchGate.AnyProviderKnown);
        // With no connected accounts, each provider contributes only its card and its Connect
        // card, 12 entries in all. These two aggregates then carry the filter and status
        // vocabulary on their own.
        yield return new SettingsSearchEntry(SettingsPane.Integrations, "Task status rules", "Accounts",
            "TaskStatusSection", TaskStatusKeywords, Gate: SettingsSearchGate.AnyProviderKnown);

        // Git
        yield return new SettingsSearchEntry(SettingsPane.Git, "Settings for a repository",
            "Git", "GitScopeSection",
            "repository scope this repository local override global defaults",
            false, null, true);
        // The Commits cards each point at their own setting anchor under one shared address, so
        // hits inside the group can be told apart by title alone.
        yield return new SettingsSearchEntry(SettingsPane.Git, "Name and email",
            "Git › Commits", "GitCommitsSection",
            "git user name email author identity commits global repository override");
        yield return new SettingsSearchEntry(SettingsPane.Git, "Sign my commits",
            "Git › Commits", "GitSignCommitsSetting",
            "gpg ssh sign signature signed verified commit.gpgsign");
        yield return new SettingsSearchEntry(SettingsPane.Git, "Sign with",
            "Git › Commits", "GitSignWithSetting",
            "gpg ssh format openpgp signing gpg.format");
        yield return new SettingsSearchEntry(SettingsPane.Git, "Signing key",
            "Git › Commits", "GitSigningKeySetting",
            "gpg ssh key id file sign user.signingkey");
        yield return new SettingsSearchEntry(SettingsPane.Git, "When pulling",
            "Git › Pulling and files", "PullStrategySetting",
            "git pull rebase merge pull.rebase strategy diverged my commits on top");
        yield return new SettingsSearchEntry(SettingsPane.Git, "Line endings",
            "Git › Pulling and files", "LineEndingsSetting",
            "git core autocrlf crlf lf input");
        // Whichever title is chosen, the keywords always include both "servers" and "global
        // defaults". Either wording of the heading stays findable from both scopes.
        yield return new SettingsSearchEntry(SettingsPane.Git, signIn,
            "Git", "GitSignInSection",
            "sign-in servers global defaults credentials authentication https ssh login");
        // Description is passed by name, so it can be set without also filling the gate and ids.
        // It appears only on the entries where the view needs extra explanation.
        yield return new SettingsSearchEntry(SettingsPane.Git, "Password store",
            signInAddress, "GitPasswordStoreSetting",
            "credential helper manager osxkeychain keychain wincred store https passwords",
            Description: "where Git keeps HTTPS tokens");
        yield return new SettingsSearchEntry(SettingsPane.Git, "SSH key for servers",
            signInAddress, "GitSshKeySection",
            "ssh private key identity file core.sshCommand credentials");
        // This card carries both a gate and a description. The order of these named arguments
        // doesn't matter, but their names must keep matching the record's parameters.
        yield return new SettingsSearchEntry(SettingsPane.Git, "Tokens stored in Zensavex",
            signInAddress, "GitHttpsTokensSection",
            "personal access token pat https host forget legacy credentials",
            Gate: SettingsSearchGate.StoredTokens, Description: "Git doesn’t use them");
        yield return new SettingsSearchEntry(SettingsPane.Git, "Advanced: edit Git config",
            "Git › Advanced", "GitAdvancedSection",
            "git config all keys aliases set unset");

        // Workspaces
        yield return new SettingsSearchEntry(SettingsPane.Workspaces, "Pull the base branch first",
            "Workspaces › New workspaces", "WorkspaceCreationSection",
            "advanced workspace create fetch fast forward update stale base branch");
        // The trailing true is positional, not named. Reordering SettingsSearchEntry's parameters
        // would silently change which field it sets, unlike the named arguments elsewhere.
        yield return new SettingsSearchEntry(SettingsPane.Workspaces, "Terminal shell",
            "Workspaces › New workspaces", "WorkspaceShellSetting",
            "powershell pwsh cmd windows", true);
        yield return new SettingsSearchEntry(SettingsPane.Workspaces, "Delete leftover folders",
            "Workspaces › Leftover folders", "WorkspaceCleanupSection",
            "cleanup clean up delete disk space retention folders");
        yield return new SettingsSearchEntry(SettingsPane.Workspaces, "Delete after",
            "Workspaces › Leftover folders", "LeftoverCleanupDaysSetting",
            "cleanup retention days age old leftover");
        // This is the only Workspaces card with a gate. The other four are emitted with no gate
        // argument.
        yield return new SettingsSearchEntry(SettingsPane.Workspaces, "Large folders",
            "Workspaces › Folder sessions", "FolderSessionLimitsSection",
            "folder session large size files megabytes mb gigabytes limit threshold copy warning",
            Gate: SettingsSearchGate.IsolatedFolderSessions);

        // Notifications
        yield return new SettingsSearchEntry(SettingsPane.Notifications, "Desktop notifications",
            "Notifications › Inbox and agents", "DesktopNotificationsSetting",
            "notify notification alert toast banner inbox agents waiting");
        // The three inbox cards share one address, while the break notification card below sits
        // under its own Breaks group in the same pane.
        yield return new SettingsSearchEntry(SettingsPane.Notifications, "Sound",
            "Notifications › Inbox and agents", "InboxSoundSetting",
            "chime audio inbox notification");
        yield return new SettingsSearchEntry(SettingsPane.Notifications, "Unread count on the app icon",
            "Notifications › Inbox and agents", "InboxBadgeSetting",
            "badge dock taskbar count unread icon notification");
        yield return new SettingsSearchEntry(SettingsPane.Notifications, "When a break starts",
            "Notifications › Breaks", "BreakNotificationSetting",
            "break health rest notify notification sound alert");

        // General
        yield return new SettingsSearchEntry(SettingsPane.General, "Open folders in",
            "General › Editor", "EditorSetting",
            "external editor default vscode visual studio code sublime custom command path open folders");
        yield return new SettingsSearchEntry(SettingsPane.General, "Getting-started tips",
            "General › Tips", "TipsSetting",
            "onboarding hints reset help bring back closed setup getting started welcome checklist");
        yield return new SettingsSearchEntry(SettingsPane.General, "Remind me to take breaks",
            "General › Break reminders", "BreakRemindersSection",
            "health rest work intervals pause pomodoro timer eyes posture");
        yield return new SettingsSearchEntry(SettingsPane.General, "Rhythm",
            "General › Break reminders", "RhythmSetting",
            "work break minutes interval duration pomodoro health");
        // Gated on a development build. Like every gate here, it is attached as data and not
        // checked while building.
        yield return new SettingsSearchEntry(SettingsPane.General, "Experimental",
            "General › Experimental", "ExperimentsSection",
            "advanced features co-authors beta",
            Gate: SettingsSearchGate.DevelopmentBuild);

        // Automation
        yield return new SettingsSearchEntry(SettingsPane.Automation, "Telegram",
            "Automation › Connections", "TelegramConnection",
            "bot group topic forum chat messages runs notify",
            Gate: SettingsSearchGate.Telegram, Description: "where workflow runs message you");
        // Both Automation cards are gated separately, so either connection can be offered without
        // the other.
        yield return new SettingsSearchEntry(SettingsPane.Automation, "Zensavex webhooks",
            "Automation › Connections", "ZensavexServerConnection",
            "webhook webhooks trigger triggers device key",
            Gate: SettingsSearchGate.ZensavexServer);

        // About
        yield return new SettingsSearchEntry(SettingsPane.About, "Version",
            "About Zensavex › Version and updates", "VersionSection",
            "version about build copy architecture channel");
        // Version and Updates share an address and differ by anchor. Keywords such as "channel"
        // appear on both, so that word surfaces both cards.
        yield return new SettingsSearchEntry(SettingsPane.About, "Updates",
            "About Zensavex › Version and updates", "UpdatesSetting",
            "update updates check download restart new release channel");
        yield return new SettingsSearchEntry(SettingsPane.About, "Problem report",
            "About Zensavex › When something goes wrong", "ReportProblemButton",
            "report a problem bug feedback issue support send logs");
        yield return new SettingsSearchEntry(SettingsPane.About, "Offer a report after a crash",
            "About Zensavex › When something goes wrong", "CrashReportOfferSetting",
            "diagnostics crash report unexpectedly closed quit offer send");
        // This is the last entry yielded, so it is also the last in the Entries snapshot. Callers
        // that keep the catalogue order see About cards at the end.
        yield return new SettingsSearchEntry(SettingsPane.About, "Logs",
            "About Zensavex › When something goes wrong", "LogsSetting",
            "diagnostics logs log files folder open");
    }

    /// <summary>The connectable providers: key, display name, section prefix,
    /// credential example and keywords.</summary>
    private static readonly (string Key, string Name, string Section, string Example, string Keywords)[] Providers =
    [
        ("github", "GitHub", "GitHub", "personal access token",
            "pull requests pr reviews checks ci issues github.com enterprise"),
        ("gitlab", "GitLab", "GitLab", "personal access token",
            "merge requests mr pipelines issues self-hosted"),
        ("jira", "Jira", "Jira", "API token",
            "issues tasks atlassian cloud data center server"),
        ("ado", "Azure DevOps", "AzureDevOps", "personal access token",
            "ado work items pull requests tfs visualstudio"),
        ("linear", "Linear", "Linear", "API key", "issues tasks"),
        ("youtrack", "YouTrack", "YouTrack", "token", "issues tasks jetbrains permanent"),
    ];

    /// <summary>The inbox filters' shared vocabulary.</summary>
    private const string InboxFiltersKeywords =
        "hide hidden exclude type types epic epics feature subtask subtasks sub-issue sub task";

    /// <summary>The task-status rules' shared vocabulary.</summary>
    private const string TaskStatusKeywords =
        "automation issue transition progress review workspace pr offer ask remember reset rules";

    /// <summary>Every entry outside a repository, with no connected accounts.</summary>
    public static readonly SettingsSearchEntry[] Entries = Build(false,
        Array.Empty<SettingsSearchAccount>()).ToArray();
}
