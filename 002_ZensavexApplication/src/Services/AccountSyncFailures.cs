using Zensavex.Application.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Application.Services;

/// <summary>
/// Single-line, redacted, capped description of an epic-sync exception, shared by the
/// sync paths so the failure badge means the same thing whichever ran.
/// </summary>
internal static class AccountSyncFailures
{
    /// <summary>
    /// The message is a tooltip and a badge line, not a log: one line, capped.
    /// </summary>
    internal const int MaxMessageLength = 200;

    /// <summary>
    /// Builds the cached failure row; the message is always passed through Describe, so every sync
    /// path stores the same redacted, capped form.
    /// </summary>
    internal static AccountSyncFailure For(Guid accountId, ProviderKind provider, string displayName, string? baseUrl, Exception ex)
        => new(accountId, provider, displayName, baseUrl, Describe(ex));

    internal static string Describe(Exception ex)
    {
        // A flow that ran several epics in parallel bubbles one AggregateException, but
        // a single inner failure is the useful signal.
        Exception rootCause = ex is AggregateException { InnerExceptions: [var only] } ? only : ex;
        string message = rootCause.Message ?? string.Empty;
        // Keeps only the first line: the message is a badge, and a stack or body after the first
        // newline would break the one-line rule.
        message = message.ReplaceLineEndings("\n").Split('\n', 2)[0].Trim();
        if (message.Length == 0)
        {
            // An exception whose message is empty or only whitespace still yields a non-empty
            // label, its type name.
            message = rootCause.GetType().Name;
        }

        // Connectors embed tokens and account names in errors; redact before caching
        // it on a row the UI reads.
        message = GitUrlSecurity.RedactText(message);

        // Cuts to 199 characters plus the ellipsis, so a capped message is exactly 200 long; for
        // example, 250 characters becomes 199 plus "…".
        return message.Length <= MaxMessageLength ? message : message[..(MaxMessageLength - 1)] + "…";
    }
}
