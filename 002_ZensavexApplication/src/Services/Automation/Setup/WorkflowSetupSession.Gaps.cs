using System.Collections.Immutable;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// Members the session's pieces call that none of them defines, written from their callers.
/// </summary>
public sealed partial class WorkflowSetupSession
{
    /// <summary>
    /// One model turn: the user's words (or none, when the transcript already says it), the
    /// question it answers, a repair to send before anything else, and the analyzer to run on
    /// when a retry picked another one.
    /// </summary>
    private Task ModelTurnAsync(
        string? userText,
        CancellationToken ct,
        string? repairFirst = null,
        SetupQuestion? origin = null,
        SetupAnalyzer? targetOverride = null)
    {
        if (targetOverride is not null && targetOverride != Snapshot.Analyzer)
            Set(s => s with { Snapshot = s.Snapshot with { Analyzer = targetOverride } });
        return RespondCoreAsync(origin, userText, repairFirst, ct);
    }

    /// <summary>
    /// A turn that answers <paramref name="origin"/> with the options picked: without words of
    /// the user's own, the labels of the picked options are what the turn says.
    /// </summary>
    private Task ModelTurnAsync(
        string? userText, CancellationToken ct, SetupQuestion? origin, IReadOnlyList<string>? optionIds)
    {
        var picked = origin is null || optionIds is null
            ? null
            : string.Join(", ", origin.Options.Where(o => optionIds.Contains(o.Id, StringComparer.Ordinal)).Select(o => o.Label));
        return ModelTurnAsync(userText ?? (string.IsNullOrEmpty(picked) ? null : picked), ct, null, origin);
    }
}
