using System.Text.RegularExpressions;
using Zensavex.Application.Dto;
using Zensavex.Application.Services.Diagnostics.Scrubbing;
using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services.Diagnostics;

/// <summary>
/// Maps the kernel's closed <see cref="ReportLiteralKind"/> vocabulary onto Application's open
/// <see cref="LiteralKind"/> space.
/// </summary>
internal static partial class ReportLiteralMapping
{
    /// <summary>The legacy Teams webhook key, still read so a report from an older database redacts
    /// the webhook it carries.</summary>
    private const string LegacyTeamsWebhookUrlSetting = "notifications.teamsWebhookUrl";

    /// <summary>Settings whose values are executables: no filesystem path to chain identity from,
    /// so a custom command would otherwise survive verbatim.</summary>
    private static readonly string[] CommandSettings = new[]
    {
        "editor.customCommand", "terminal.agentCommand", "terminal.defaultShell",
    };

    /// <summary>Settings whose values can carry private naming (a fine-tuned internal model name, a
    /// custom agent name).</summary>
    private static readonly string[] NameSettings = new[]
    {
        "terminal.model", "terminal.codex.model", "terminal.opencode.model",
        "terminal.opencode.agent",
    };

    /// <summary>
    /// A Settings row's value, or the rows that together carry its secret, becomes one or two entries.
    /// Empty and whitespace-only values yield nothing: an empty literal would redact nothing and only
    /// dilute the match.
    /// </summary>
    public static List<ScrubLiteral> ToScrubLiterals(
        ReportLiterals literals,
        IReadOnlyList<ClaudeProfile> profiles,
        LiteralSource source)
    {
        // Kernel literals, every shape and its names; then what exists only at this layer: profile
        // names and config paths, and the settings whose own shape the kernel cannot interpret.
        var entries = new List<ScrubLiteral>();
        // Every kernel literal is mapped first, so the profile and settings entries below only add
        // to it; duplicates are left in the list.
        foreach (var literal in literals.Values)
        {
            entries.AddRange(Map(literal, source));
        }

        // Only Application knows profiles; everything else arrives already kind-coded.
        foreach (var profile in profiles)
        {
            // Each of the four fields goes through Add, so a profile with no email or label
            // contributes only the fields it has.
            Add(entries, profile.Name, LiteralKind.Profile, source);
            Add(entries, profile.ConfigDirectory, LiteralKind.Path, source);
            Add(entries, profile.AccountEmail, LiteralKind.Email, source);
            Add(entries, profile.AccountLabel, LiteralKind.Profile, source);
        }

        // Settings are read by exact key; a key that is absent simply adds nothing.
        var settings = literals.Settings;

        // The webhook's key can identify the webhook's owner in full.
        if (settings.TryGetValue(LegacyTeamsWebhookUrlSetting, out var webhook))
        {
            // The whole webhook URL is kept as one entry, and its base-URL forms are added beside
            // it so a partial quote of the URL is caught too.
            Add(entries, webhook, LiteralKind.Ref, source);
            entries.AddRange(ScrubLiterals.ForBaseUrl(webhook, source));
        }

        // The executables the user chose to launch, scrubbed whole; a stock shell names nobody and stays.
        foreach (var key in CommandSettings)
        {
            // The shell check runs on every command setting, so a stock shell configured as the
            // custom editor command is left in the report as well.
            if (settings.TryGetValue(key, out var value) && !IsStandardShell(value))
            {
                Add(entries, value, LiteralKind.Command, source);
            }
        }

        // Names the user coined; vendor-published model and agent names are public vocabulary and stay.
        foreach (var key in NameSettings)
        {
            // A value the vocabulary lists as public stays readable in the report; anything else
            // is treated as a name the user chose.
            if (settings.TryGetValue(key, out var value) && !SetupSummary.IsPublicModelOrAgent(value))
            {
                Add(entries, value, LiteralKind.Text, source);
            }
        }

        // The bot's username and numeric id, the chat's id and title, and the allowlist of Telegram
        // users who may issue commands are people's accounts.
        if (settings.TryGetValue("automation.telegram.botUsername", out var username) && !string.IsNullOrWhiteSpace(username))
        {
            // The leading "@" is dropped so "@name" and "name" yield the same login forms.
            entries.AddRange(ScrubLiterals.ForLogin(username.Trim().TrimStart('@'), source));
        }

        if (settings.TryGetValue("automation.telegram.chatTitle", out var title))
        {
            Add(entries, title, LiteralKind.Title, source);
        }

        if (settings.TryGetValue("automation.telegram.chatId", out var chatId))
        {
            Add(entries, chatId, LiteralKind.Login, source);
        }

        if (settings.TryGetValue("automation.telegram.botId", out var botId))
        {
            Add(entries, botId, LiteralKind.Login, source);
        }

        if (settings.TryGetValue("automation.telegram.allowedUserIds", out var users))
        {
            // A value such as "12, 34,,56" yields three logins, "12", "34" and "56"; empty pieces
            // are dropped and each is trimmed.
            foreach (var user in users.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                Add(entries, user, LiteralKind.Login, source);
            }
        }

        // The default Claude profile's display name, account email and account label.
        if (settings.TryGetValue("claude.defaultProfileName", out var profileName))
        {
            Add(entries, profileName, LiteralKind.Profile, source);
        }

        if (settings.TryGetValue("claude.defaultProfileAccountEmail", out var email))
        {
            Add(entries, email, LiteralKind.Email, source);
        }

        if (settings.TryGetValue("claude.defaultProfileAccountLabel", out var label))
        {
            Add(entries, label, LiteralKind.Profile, source);
        }

        return entries;
    }

    /// <summary>A stock shell, by bare name or standard install path, names nobody.</summary>
    private static bool IsStandardShell(string value) => StandardShell().IsMatch(value.Trim());

    /// <summary>
    /// Anchored at both ends, so "/bin/bash" and "ZSH.EXE" match, while "/home/u/bin/bash" or "bash
    /// -l" do not and are scrubbed whole.
    /// </summary>
    [GeneratedRegex(
        @"^(?:(?:/usr)?(?:/local)?/bin/|/opt/homebrew/bin/)?(?:sh|bash|zsh|fish|nu|pwsh|powershell|cmd)(?:\.exe)?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
        matchTimeoutMilliseconds: 1000)]
    private static partial Regex StandardShell();

    private static void Add(
        List<ScrubLiteral> output,
        string? value,
        LiteralKind kind,
        LiteralSource source)
    {
        // Null, empty and whitespace-only values are dropped here; every value that is kept is
        // stored trimmed.
        if (!string.IsNullOrWhiteSpace(value))
        {
            output.Add(new ScrubLiteral(value.Trim(), kind, source));
        }
    }

    /// <summary>
    /// A repository's display name, as the folder the working copy sits in: a bare repo's folder
    /// carries its name with the <c>.git</c> suffix removed, so a name recurring in paths is redacted
    /// even though the entity name was never configured anywhere.
    /// </summary>
    private static string? FolderName(string path)
    {
        // Trailing separators are removed first, so "/src/app/" and "/src/app" both give "app".
        var trimmed = path.Trim().TrimEnd('/', '\\');
        var separator = trimmed.LastIndexOfAny(['/', '\\']);
        // With no separator the whole trimmed value is the name.
        var name = separator < 0 ? trimmed : trimmed[(separator + 1)..];
        if (name.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
        {
            // Removes the four characters of ".git" matched case-insensitively: "app.GIT" gives
            // "app".
            name = name[..^4];
        }

        // A root such as "C:\" leaves "C:", and a bare ".git" leaves nothing; neither names a
        // repository, so neither yields an entry.
        return name.Length == 0 || name.EndsWith(':') ? null : name;
    }

    /// <summary>
    /// One kernel literal, and the names any of its own shapes carries.
    /// </summary>
    public static IEnumerable<ScrubLiteral> Map(ReportLiteral literal, LiteralSource source)
    {
        // Unlike Add, the values here are neither trimmed nor checked for blanks before they
        // become entries.
        var value = literal.Value;
        switch (literal.Kind)
        {
            case ReportLiteralKind.RepositoryPath:
                yield return new ScrubLiteral(value, LiteralKind.Repo, source);
                // Example: "/src/app.git" yields the full path as a Repo entry and "app" as a
                // RepoName entry.
                if (FolderName(value) is { } folder)
                {
                    yield return new ScrubLiteral(folder, LiteralKind.RepoName, source);
                }

                break;
            case ReportLiteralKind.WorktreePath:
                yield return new ScrubLiteral(value, LiteralKind.Worktree, source);
                break;
            case ReportLiteralKind.RemoteUrl:
            case ReportLiteralKind.ServerUrl:
                foreach (var unchanged in ScrubLiterals.ForRemote(value, source))
                {
                    yield return unchanged;
                }

                break;
            case ReportLiteralKind.RemoteName:
                // This kind is filed as Remote and ends the sequence at once.
                yield return new ScrubLiteral(value, LiteralKind.Remote, source);
                yield break;
            case ReportLiteralKind.WebUrl:
                yield return new ScrubLiteral(value, LiteralKind.Ref, source);
                foreach (var unchanged in ScrubLiterals.ForBaseUrl(value, source))
                {
                    yield return unchanged;
                }

                break;
            case ReportLiteralKind.RepositoryUrl:
                // As for Url, but the path segments after the host are added below as owners.
                yield return new ScrubLiteral(value, LiteralKind.Ref, source);
                foreach (var unchanged in ScrubLiterals.ForBaseUrl(value, source))
                {
                    yield return unchanged;
                }

                if (ScrubLiterals.TrySplitRemote(value, out _, out var segments))
                {
                    foreach (var segment in segments)
                    {
                        // Segments are unescaped so "my%20org" is matched as "my org", the form it
                        // takes in readable text.
                        var unescaped = Uri.UnescapeDataString(segment);
                        // The page path right after the host is usually the owner's name; the fixed
                        // URL vocabulary is left alone.
                        if (!ScrubVocabulary.IsUrlPathSegment(unescaped))
                        {
                            yield return new ScrubLiteral(unescaped, LiteralKind.Owner, source);
                        }
                    }
                }

                break;
            case ReportLiteralKind.Branch:
                yield return new ScrubLiteral(value, LiteralKind.Branch, source);
                break;
            case ReportLiteralKind.Command:
                yield return new ScrubLiteral(value, LiteralKind.Command, source);
                break;
            case ReportLiteralKind.Title:
                yield return new ScrubLiteral(value, LiteralKind.Title, source);
                break;
            case ReportLiteralKind.IssueKey:
                yield return new ScrubLiteral(value, LiteralKind.Issue, source);
                break;
            case ReportLiteralKind.RepositoryName:
                yield return new ScrubLiteral(value, LiteralKind.RepoName, source);
                // The whole slug is kept first; for "org/team/app" the pieces then add "org" and
                // "team" as owners and "app" as a repo name.
                var parts = value.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // A slug with a single part adds nothing beyond the whole-slug entry.
                if (parts.Length > 1)
                {
                    for (var i = 0; i < parts.Length - 1; i++)
                    {
                        yield return new ScrubLiteral(parts[i], LiteralKind.Owner, source);
                    }

                    yield return new ScrubLiteral(parts[^1], LiteralKind.RepoName, source);
                }

                break;
            case ReportLiteralKind.Login:
                foreach (var login in ScrubLiterals.ForLogin(value, source))
                {
                    yield return login;
                }

                break;
            case ReportLiteralKind.UserId:
                yield return new ScrubLiteral(value, LiteralKind.Login, source);
                break;
            case ReportLiteralKind.Email:
                yield return new ScrubLiteral(value, LiteralKind.Email, source);
                break;
            case ReportLiteralKind.DisplayName:
                foreach (var person in ScrubLiterals.ForPerson(value, source))
                {
                    yield return person;
                }

                break;
            case ReportLiteralKind.FilePath:
                // A single segment of a local path is filed as Path and ends the sequence at once.
                yield return new ScrubLiteral(value, LiteralKind.Path, source);
                yield break;
        }
    }
}
