/*
 * Wraps one source-file read failure and turns its failure kind into a row message naming the
 * file. Any kind other than access denied or oversized suggests a refresh.
 */
using Zensavex.Application.Services;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One reading problem as a list row.
/// </summary>
public sealed class McpFailureRowViewModel
{
    public McpFailureRowViewModel(McpSourceFailure failure)
    {
        Failure = failure;
    }

    public McpSourceFailure Failure { get; }

    public string Text => Failure.Failure switch
    {
        McpReadFailure.AccessDenied => "Couldn't read " + Failure.SourceFile + " — no access.",
        McpReadFailure.Oversized => "Couldn't read " + Failure.SourceFile + " — it is unusually large.",
        _ => "Couldn't read " + Failure.SourceFile + " — Refresh to try again.",
    };
}
