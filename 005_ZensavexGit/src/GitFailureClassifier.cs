using Zensavex.Domain.Dto;

namespace Zensavex.Git;

/// <summary>
/// Maps git's stderr text to a failure kind and builds the message shown to the user. Matching is
/// by substring and ignores case, and the first branch that matches wins, so the order of the
/// checks decides overlaps.
/// </summary>
public static class GitFailureClassifier
{
    public static GitFailureKind Classify(string stdErr)
    {
        // Checked first, so a stderr that also mentions permissions is still reported as not a
        // repository.
        if (stdErr.Contains("not a git repository", StringComparison.OrdinalIgnoreCase)
            || stdErr.Contains("gitfile does not point to a valid repository", StringComparison.OrdinalIgnoreCase))
        {
            return GitFailureKind.NotARepository;
        }

        // This phrase and the timeout phrase below match text that Zensavex's own process runner is
        // expected to write, not text from git.
        if (stdErr.Contains("git not found on PATH", StringComparison.OrdinalIgnoreCase))
        {
            return GitFailureKind.GitNotFound;
        }

        if (stdErr.Contains("cancelled or timed out", StringComparison.OrdinalIgnoreCase))
        {
            return GitFailureKind.Timeout;
        }

        if (stdErr.Contains("detected dubious ownership", StringComparison.OrdinalIgnoreCase)
            || stdErr.Contains("unsafe repository", StringComparison.OrdinalIgnoreCase))
        {
            return GitFailureKind.DubiousOwnership;
        }

        // Checked before NotAWorkTree: macOS reports a file without read permission as
        // 'cannot change to ...: Operation not permitted', and the folder can fail with
        // 'Unable to read current working directory' first. None of these mean the
        // repository is bare, so this must not fall through to the bare-repo branch.
        if (stdErr.Contains("Unable to read current working directory", StringComparison.OrdinalIgnoreCase)
            || stdErr.Contains("Operation not permitted", StringComparison.OrdinalIgnoreCase)
            || stdErr.Contains("Permission denied", StringComparison.OrdinalIgnoreCase))
        {
            return GitFailureKind.AccessDenied;
        }

        if (stdErr.Contains("must be run in a work tree", StringComparison.OrdinalIgnoreCase)
            || stdErr.Contains("without a working tree", StringComparison.OrdinalIgnoreCase))
        {
            return GitFailureKind.NotAWorkTree;
        }

        // Anything unrecognised, including empty stderr, falls back to a generic failure.
        return GitFailureKind.Failed;
    }

    public static string ComposeMessage(GitFailureKind kind, string command, string path, int exitCode, string stdErr)
    {
        var summary = kind switch
        {
            GitFailureKind.GitNotFound => "Git was not found on PATH. Install Git and restart Zensavex.",
            GitFailureKind.Timeout => $"Git did not respond while inspecting {path}.",
            GitFailureKind.DubiousOwnership =>
                $"Git refused to open {path} because it is owned by a different user account. Run the command below to trust it.",
            GitFailureKind.AccessDenied => ComposeAccessDeniedSummary(path),
            GitFailureKind.NotAWorkTree =>
                $"{path} is a bare repository, so this command has no files to work on. Open one of its worktrees instead.",
            _ => $"Git failed to inspect {path}."
        };

        // Raw stderr is always appended under the summary so the exact git text stays visible.
        // When stderr is blank, the command and exit code stand in, e.g. "git status exited with
        // code 128".
        var raw = string.IsNullOrWhiteSpace(stdErr)
            ? $"{command} exited with code {exitCode}"
            : stdErr.Trim();
        return summary + "\n\n" + raw;
    }

    // On macOS the normal cause is a privacy grant that Zensavex's ad-hoc signature no longer
    // matches after an update, which revokes it while System Settings still shows it as
    // allowed. Telling the user to check folder permissions sends them chasing something
    // that is already correct.
    private static string ComposeAccessDeniedSummary(string path)
        => OperatingSystem.IsMacOS()
            ? "macOS is blocking Zensavex from reading "
                + path
                + ". This permission is revoked whenever Zensavex is updated, even though System Settings may still " +
                  "show it as allowed. Quit Zensavex, then in System Settings → Privacy & Security → Full Disk Access " +
                  "select Zensavex, remove it with the − button, add it again with +, and relaunch Zensavex."
            : "Zensavex is not allowed to read "
                + path
                + ". Check the folder's permissions, and that it is not on a network or removable drive that is currently unavailable.";
}
