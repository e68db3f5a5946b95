using Zensavex.Application.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Pure predicate deciding whether the pull-request header offers <i>Create Pull Request</i> (§48.4,
/// §48.10.7): an open or draft PR does not qualify; a primary branch qualifies only off the default
/// branch; an unresolved base qualifies; otherwise the branch needs changed files, and a closed PR
/// whose source commit is still the clean head does not qualify.
/// </summary>
internal static class CreatePrGate
{
    public static bool ShouldOffer(
        WorkspacePrInfo? pr, int? changedFiles, ReviewPrFacts? facts,
        bool isPrimary = false, bool headOnDefaultBranch = false)
    {
        if (pr is not null
            && pr.State is PullRequestState.Open or PullRequestState.Draft)
            return false;

        // Primary branches are decided here, before base facts and changed files are looked at.
        if (isPrimary)
            return !headOnDefaultBranch;

        // An unresolved base is offered even when there are no changed files.
        if (facts is not null && !facts.BaseResolved)
            return true;

        // An unknown count (null) is treated the same as zero.
        if (changedFiles is null or <= 0)
            return false;

        // A closed PR whose source commit is still the head, with nothing uncommitted, has nothing
        // new to propose.
        if (pr?.State == PullRequestState.Closed && !pr.SourceSha.IsEmpty && facts is not null
            && facts.UncommittedCount == 0 && facts.HeadSha is { } head && head == pr.SourceSha)
            return false;

        return true;
    }
}
