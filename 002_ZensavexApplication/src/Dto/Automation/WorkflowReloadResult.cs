namespace Zensavex.Application.Dto.Automation;

/// <summary>The outcome of re-reading a designer's file from disk.</summary>
/// <remarks>
/// <para>This exists because the reload ISN'T a thing to just do. The designer holds the user's
/// work, and reloading can throw away anything not yet saved, so the reload runs through here,
/// wherever a host asks for it, because the rule for what may be lost belongs in ONE place.</para>
/// </remarks>
/// <param name="Outcome">What happened and whether the text was applied.</param>
/// <param name="DiscardedText">The discarded text, for the host to offer BACK: a diff, or a write to somewhere
/// OUTSIDE the designer's file's folder.</param>
public sealed record WorkflowReloadResult(
    WorkflowReloadOutcome Outcome,
    string? DiscardedText = null)
{
    /// <summary>True when the file was read and the designer now shows it. The one state in which the text was
    /// replaced, and so the result to react to inside a multi-step operation.</summary>
    public bool IsReloaded => Outcome == WorkflowReloadOutcome.Reloaded;
}
