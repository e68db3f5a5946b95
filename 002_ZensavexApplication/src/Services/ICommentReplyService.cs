using Zensavex.Domain.Entities;

namespace Zensavex.Application.Services;

// Spec: zensavex-gitlab-forge §3.7, §3.8 — IIntegrationProvider abstraction for comment sync and reply posting.
// v1 routes simple-reply through the agent's zensavex-reply skill (SKILL.md §3.7), so the in-app reply
// path from §3.7 step 5 was removed; PostReplyAsync is preserved in the interface for v2 use.
// Thread resolution was removed: GitHub's local fallback is app-only, so ZENSAVEX no longer exposes resolve UI.
public interface ICommentReplyService
{
    /// <summary>
    /// Returns a string produced by the implementation; the contract itself does not say what it
    /// identifies.
    /// </summary>
    Task<string> PostReplyAsync(
        string localPrPath,
        CommentThread commentThread,
        string replyBody,
        CancellationToken cancellationToken = default);
}
