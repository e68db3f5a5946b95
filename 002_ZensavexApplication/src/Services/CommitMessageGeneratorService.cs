using Zensavex.Domain.Interfaces;
using Zensavex.Domain.Interfaces.Git;

namespace Zensavex.Application.Services;

/// <summary>
/// Drafts a commit message for what is staged in a worktree, through the configured AI provider.
/// </summary>
public sealed class CommitMessageGeneratorService(
    IGitContextResolver context,
    IGitDiffs diffs,
    IAiProvider ai) : ICommitMessageGeneratorService
{
    /// <summary>A diff longer than this is cut, so one huge change can't exceed the request size.</summary>
    internal const int MaxDiffChars = 60_000;

    internal const string SystemPrompt =
        "You write git commit messages. Reply with the message only: a subject line of at most 72 " +
        "characters in the imperative mood, then, when the change needs it, a blank line and a short " +
        "body explaining why. No code fences, no quotes.";

    private readonly IGitContextResolver _context = context;
    private readonly IGitDiffs _diffs = diffs;
    private readonly IAiProvider _ai = ai;

    public bool IsAvailable => _ai.IsConfigured;

    public async Task<string> GenerateAsync(Guid worktreeId, CancellationToken cancellationToken = default)
    {
        var path = await _context.ResolveWorktreePathAsync(worktreeId, cancellationToken);
        var diff = await _diffs.GetStagedDiffAsync(path, cancellationToken);
        if (string.IsNullOrWhiteSpace(diff))
            throw new InvalidOperationException("Nothing is staged; stage the changes to describe first.");
        if (diff.Length > MaxDiffChars)
            diff = diff[..MaxDiffChars] + "\n[diff truncated]";
        var answer = await _ai.CompleteAsync(SystemPrompt, "Staged diff:\n\n" + diff, cancellationToken: cancellationToken);
        return answer.Trim();
    }
}
