using System;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Application.Services.CodeHosts;

/// <summary>
/// Turns a clone failure into the text the repository sheet prints. An HTTPS request carries no
/// Zensavex login: Git signs in on its own, through a credential helper the user sets up outside
/// Zensavex. An SSH clone uses the key agent's key unless an override names one. Wording only,
/// off Avalonia, so the sheet's copy is pinned without spawning git and can change without
/// re-verifying dispatch.
/// </summary>
public static class CloneFailureText
{
    /// <summary>
    /// The message for a clone that failed, phrased for the side that was out of reach: a
    /// refusal asks for the account's access, an HTTPS challenge names the credential helper
    /// (not a Zensavex sign-in), and an SSH challenge names the key. A failure that is not an
    /// authentication failure passes through unchanged.
    /// </summary>
    public static string For(Exception exception, string? url)
    {
        // Only authentication failures are reworded; every other exception shows its own message.
        if (exception is not GitCloneAuthException authFailure)
        {
            return exception.Message;
        }

        // The caller's URL wins; the exception's remote is the fallback when none was passed.
        var remote = string.IsNullOrWhiteSpace(url) ? authFailure.Remote : url;
        var host = HostOf(remote) ?? "the server";

        // A refusal is phrased the same for HTTPS and SSH, since the account's access is the cause
        // either way.
        if (authFailure.Failure == GitAuthFailure.Denied)
        {
            return host + " refused access to this repository. " +
                   "Check that the account Git signs in with can read it, then try again.";
        }

        // Anything not recognised as SSH, including a blank remote, is explained as an HTTPS
        // sign-in.
        if (!IsSsh(remote))
        {
            return "Git couldn't sign in to " + host + " over HTTPS. Git signs in on its own, " +
                   "not with a token connected in Zensavex: set up a credential helper in " +
                   "Settings › Git, or clone over SSH.";
        }

        return $"Git couldn't sign in to {host} over SSH. " +
               $"Add your SSH key to your {host} account and to ssh-agent " +
               $"(or pick the key in Settings › Git), or clone over HTTPS.";
    }

    /// <summary>
    /// True when the remote URL is an SSH one: the scheme <c>ssh://</c>, or the scheme-less
    /// form hosted Git accepts as well, an scp-style remote (<c>git@github.com:owner/repo</c>).
    /// </summary>
    public static bool IsSsh(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        var trimmed = url.Trim();
        if (trimmed.Contains("://", StringComparison.Ordinal))
        {
            return trimmed.StartsWith("ssh://", StringComparison.OrdinalIgnoreCase) ||
                   trimmed.StartsWith("git+ssh://", StringComparison.OrdinalIgnoreCase) ||
                   trimmed.StartsWith("ssh+git://", StringComparison.OrdinalIgnoreCase);
        }

        // Scheme-less remotes are SSH exactly when the hosted clone URL check accepts them.
        return System.Text.RegularExpressions.Regex.IsMatch(trimmed, @"^[^\s/@:]+@[^\s/:]+:\S+$");
    }

    /// <summary>The host segment of a remote URL, whichever shape it takes; null when it has none.</summary>
    public static string? HostOf(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        var trimmed = url.Trim();
        if (trimmed.Contains("://", StringComparison.Ordinal))
        {
            return Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) && uri.Host.Length > 0
                ? uri.Host
                : null;
        }

        var at = trimmed.IndexOf('@');
        var colon = trimmed.IndexOf(':', at + 1);
        // A scp-style remote needs an '@' and a non-empty host before the colon; "host:owner/repo"
        // without a user gives null.
        return at >= 0 && colon > at + 1 ? trimmed[(at + 1)..colon] : null;
    }
}
