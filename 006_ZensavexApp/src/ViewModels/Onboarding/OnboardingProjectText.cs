#nullable enable

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Zensavex.Application.Services.Onboarding;

namespace Zensavex.App.ViewModels.Onboarding;

/// <summary>
/// The Project page's path and text rules. All string work - the view model depends on
/// no UI type.
/// </summary>
internal static partial class OnboardingProjectText
{
    /// <summary>
    /// Case-insensitive on Windows and macOS, whose default file systems ignore case; exact
    /// elsewhere. Every path comparison here goes through this rule.
    /// </summary>
    private static readonly StringComparer PathComparer = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
        ? StringComparer.OrdinalIgnoreCase
        : StringComparer.Ordinal;

    /// <summary>
    /// Folders macOS guards with a system permission dialog. Letting a row come up there
    /// would trigger the dialog to answer the question - so the page names the folder
    /// instead. Relative to the account's home.
    /// </summary>
    private static readonly (string Relative, string Display)[] Protected =
    [
        ("Documents", "Documents"),
        ("Desktop", "Desktop"),
        ("Downloads", "Downloads"),
        (Path.Combine("Library", "Mobile Documents"), "iCloud Drive"),
    ];

    /// <summary>
    /// Removes a trailing directory separator so equivalent spellings of one folder
    /// compare and match as the same folder. A string needs at least one separator to
    /// trim, never the whole of it.
    /// </summary>
    public static string Trim(string path)
    {
        // Whitespace is trimmed first so a pasted path with a trailing space still loses its
        // separator. A bare root such as "/" trims to empty, so the original is returned instead.
        var trimmed = Path.TrimEndingDirectorySeparator(path.Trim());
        return trimmed.Length == 0 ? path : trimmed;
    }

    public static bool SamePath(string a, string b) => PathComparer.Equals(Trim(a), Trim(b));

    /// <summary>Whether a path is the folder itself or a folder inside it.</summary>
    public static bool IsWithin(string path, string root)
    {
        var target = Trim(path);
        var parent = Trim(root);
        if (PathComparer.Equals(target, parent))
        {
            return true;
        }

        // The separator check stops "/Users/a/Docs" from counting as inside "/Users/a/Doc"; a
        // plain prefix match alone would accept it.
        return target.Length > parent.Length
               && target.StartsWith(parent, OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
                   ? StringComparison.OrdinalIgnoreCase
                   : StringComparison.Ordinal)
               && (target[parent.Length] == Path.DirectorySeparatorChar
                   || target[parent.Length] == Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// A folder as the row subtitle spells it: under the home folder, the home is "~"
    /// and backslashes below it become forward slashes.
    /// </summary>
    public static string DisplayPath(string path, string home)
    {
        if (string.IsNullOrEmpty(home))
        {
            return path;
        }

        var target = Trim(path);
        var homeFolder = Trim(home);
        if (PathComparer.Equals(target, homeFolder))
        {
            return "~";
        }

        if (!IsWithin(target, homeFolder))
        {
            return path;
        }

        // The remainder keeps its leading separator, so "C:\Users\a\src\x" under home "C:\Users\a"
        // becomes "~/src/x".
        return $"~{target[homeFolder.Length..].Replace('\\', '/')}";
    }

    /// <summary>
    /// The display name of the guarded folder a path sits in, or null when it is elsewhere.
    /// </summary>
    public static string? ProtectedFolderFor(string path, string home)
    {
        if (string.IsNullOrEmpty(home))
        {
            return null;
        }

        foreach (var (relative, display) in Protected)
        {
            // Checked in table order and the first match wins. Home is joined as given, so a
            // trailing separator on it still matches through Trim.
            if (IsWithin(path, Path.Combine(home, relative)))
            {
                return display;
            }
        }

        return null;
    }

    /// <summary>The repository's own name - its address's last segment, a trailing .git dropped.</summary>
    public static string RepositoryName(string repositoryPath)
    {
        var name = Path.GetFileName(Trim(repositoryPath));
        // The length test keeps a folder named exactly ".git" from shrinking to an empty name.
        if (name.EndsWith(".git", StringComparison.OrdinalIgnoreCase) && name.Length > ".git".Length)
        {
            name = name[..^".git".Length];
        }

        // Falls back to the input when nothing is left, e.g. for a root path, so the row never
        // shows a blank name.
        return name.Length == 0 ? repositoryPath : name;
    }

    /// <summary>The channel line's coarse age.</summary>
    public static string UsedText(DateTimeOffset? at, DateTimeOffset now)
    {
        if (at is not { } when)
        {
            return "";
        }

        // A time in the future gives a negative span and reads as "used just now".
        var elapsed = now - when;
        if (elapsed < TimeSpan.FromMinutes(1))
        {
            return "used just now";
        }

        if (elapsed < TimeSpan.FromHours(1))
        {
            return $"used {Plural((int)elapsed.TotalMinutes, "minute")} ago";
        }

        if (elapsed < TimeSpan.FromDays(1))
        {
            return $"used {Plural((int)elapsed.TotalHours, "hour")} ago";
        }

        // From here on days are whole and at least 1. Weeks and months truncate: 13 days reads "1
        // week", 59 days "last month", 90 days "3 months", 364 days "12 months".
        var days = (int)elapsed.TotalDays;
        if (days == 1)
        {
            return "used yesterday";
        }
        if (days < 7)
        {
            return $"used {days} days ago";
        }
        if (days < 30)
        {
            return $"used {Plural(days / 7, "week")} ago";
        }
        if (days < 60)
        {
            return "used last month";
        }
        if (days < 365)
        {
            return $"used {days / 30} months ago";
        }

        return "used over a year ago";
    }

    /// <summary>How long a pending runtime reinstall has been waiting, in whole minutes or seconds.</summary>
    public static string Waited(TimeSpan waited) =>
        waited < TimeSpan.FromMinutes(1)
            ? Plural(Math.Max(1, (int)waited.TotalSeconds), "second")
            : Plural((int)waited.TotalMinutes, "minute");

    /// <summary>
    /// Invariant culture keeps digits unlocalised. The plural only appends "s", so it suits regular
    /// nouns alone.
    /// </summary>
    public static string Plural(int count, string noun) =>
        $"{count.ToString(CultureInfo.InvariantCulture)} {(count == 1 ? noun : noun + "s")}";

    /// <summary>
    /// Three names read "a, b and c", with no serial comma.
    /// </summary>
    public static string JoinNames(IReadOnlyList<string> names) => names.Count switch
    {
        0 => "",
        1 => names[0],
        _ => $"{string.Join(", ", names.Take(names.Count - 1))} and {names[^1]}",
    };

    /// <summary>
    /// The harness badges a repository's channel line wears - one per agent CLI the
    /// repository has recorded folders for, Claude Code before Codex.
    /// </summary>
    public static IReadOnlyList<OnboardingSourceBadge> Badges(IEnumerable<ProjectHistoryKind> kinds)
    {
        // Duplicates collapse and the order of the input does not matter; the output order is
        // fixed by the checks below.
        var have = kinds.ToHashSet();
        var badges = new List<OnboardingSourceBadge>();
        if (have.Contains(ProjectHistoryKind.ClaudeCode))
        {
            badges.Add(new OnboardingSourceBadge("claude", "Claude Code"));
        }

        if (have.Contains(ProjectHistoryKind.Codex))
        {
            badges.Add(new OnboardingSourceBadge("codex", "Codex"));
        }

        return badges;
    }

    /// <summary>The history kind a repository flow's onboarding harness IS, or null when it has no conversation history.</summary>
    public static ProjectHistoryKind? KindOf(string? harnessKind) => harnessKind switch
    {
        "claude" => ProjectHistoryKind.ClaudeCode,
        "codex" => ProjectHistoryKind.Codex,
        _ => null,
    };

    /// <summary>
    /// Reduces a failed clone's output to the readable error, dropping the repeated
    /// exception type name the client folds into its messages - whole or before each
    /// inner exception.
    /// </summary>
    public static string CloneErrorText(string message)
    {
        var lines = new List<string>();
        foreach (var rawLine in message.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            // Indentation marks stack-trace and inner-exception lines, which sit below the first
            // line of the message.
            var line = rawLine.TrimStart();
            var indented = line.Length < rawLine.Length;
            if (indented
                && (line.StartsWith("at ", StringComparison.Ordinal)
                    || line.StartsWith("--- End of", StringComparison.Ordinal)))
            {
                // Everything from the first indented stack frame on is dropped, including any
                // later lines.
                break;
            }

            if (indented && line.StartsWith("--->", StringComparison.Ordinal))
            {
                // Cuts the "--->" marker so the type prefix on the inner message can be removed
                // too.
                line = line[4..].TrimStart();
            }
            else if (lines.Count > 0)
            {
                // Later unindented lines keep their original leading whitespace; only a lead line
                // or an inner-exception line is trimmed.
                line = rawLine;
            }

            // Removes only one namespace-qualified type name at the start of the line, e.g.
            // "System.IO.IOException: disk full" becomes "disk full".
            lines.Add(ExceptionTypeLead().Replace(line, "", 1).TrimEnd());
        }

        // Git's own progress lines are not the error; they are kept only when nothing
        // else is left.
        var errors = lines.Where(line => line.Length > 0 && !GitProgressLine().IsMatch(line)).ToList();
        // Progress lines are used only when no other non-empty line is left.
        var text = string.Join("\n", errors.Count > 0 ? (IEnumerable<string>)errors : lines.Where(line => line.Length > 0)).Trim();
        // If stripping leaves nothing, the raw message is shown rather than an empty error.
        return text.Length > 0 ? text : message.Trim();
    }

    [GeneratedRegex(@"^(?:[A-Za-z_][A-Za-z0-9_]*\.)+[A-Za-z_][A-Za-z0-9_]*Exception:\s*", RegexOptions.CultureInvariant)]
    private static partial Regex ExceptionTypeLead();

    /// <summary>
    /// The "Cloning into ..." line a git clone itself prints at the start, optionally
    /// behind the client's "git clone failed:" prefix.
    /// </summary>
    [GeneratedRegex(@"^(?:git [a-z -]+ failed:\s*)?Cloning into ", RegexOptions.CultureInvariant)]
    private static partial Regex GitProgressLine();
}
