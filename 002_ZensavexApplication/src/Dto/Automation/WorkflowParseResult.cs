using System.Collections.Immutable;
using Zensavex.Application.Services.Automation.Format;

namespace Zensavex.Application.Dto.Automation;

/// <summary>The outcome of reading one workflow YAML string into its editable field.</summary>
/// <remarks>
/// <para>Distinguishes the three reading outcomes so the host can show the right message:
/// <list type="bullet">
/// <item>A DOCUMENT with no DIAGNOSTICS is clean.</item>
/// <item>A DOCUMENT with diagnostics is PARTIAL. The recognised settings are still usable: the
/// workflow reads better open than not at all ("Open it anyway").</item>
/// <item>NO document is FATAL. Nothing recognisable was read, and the host should say so
/// rather than invent a workflow. The host still OFFERS the open, in case it was a detection
/// false positive.</item>
/// </list>
/// </para>
/// <para>"A <c>version:</c> above what this build knows about" is represented by
/// <see cref="WorkflowDocument.UnrecognisedSchemaVersions"/> rather than a flag here: it is a
/// finding about the file, and a partially-read document carries one exactly as well as a clean
/// one. <see cref="IsNewerSchema"/> surfaces it without the document needing to be clean.</para>
/// </remarks>
/// <param name="Document">The recognised workflow; <see langword="null"/> when NOTHING was
/// recognisable (<see cref="IsFatal"/>).</param>
/// <param name="Read">The OUTER document as written: its trivia, plugin settings, and which
/// plugin this build knows. Kept whole so saving can rebuild the file without losing what it
/// did not model. Broken YAML surfaces here as its diagnostics: the designer can still open the
/// file in a text editor, and plain-text mode is where the user goes to repair it.</param>
/// <param name="Diagnostics">What could NOT be read. Kept as DATA rather than thrown, because a
/// workflow from a newer Zensavex is a normal situation — surfacing it is the designer's job to
/// present, and a workflow with one bad step still opens.</param>
/// <param name="IsNewerSchema">A <c>version:</c> this build does not know: the
/// file is READABLE, so the host says "open it anyway, The save will preserve it" rather than
/// calling it unreadable.</param>
public sealed record WorkflowParseResult(
    WorkflowDocument? Document,
    YamlReadResult Read,
    ImmutableArray<WorkflowDiagnostic> Diagnostics,
    bool IsNewerSchema)
{
    /// <summary>True when nothing recognisable was read, so the host should not open a workflow.</summary>
    /// <remarks>The host still offers the open when "Not a workflow" lands here: a false negative
    /// strands a workflow the user wants.</remarks>
    public bool IsFatal => Document is null;

    /// <summary>The YAML reader's diagnostics, surfaced because a "fix this" message needs one.</summary>
    /// <remarks>
    /// <para>Unknown plugins, version mismatches and LOST comments arrive as
    /// <see cref="WorkflowDiagnostic"/>: unknown input is preserved
    /// and SAID, in the designer as well as the validator.</para>
    /// <para>YAML ERRORS arrive here instead.</para>
    /// </remarks>
    public ImmutableArray<YamlDiagnostic> YamlDiagnostics =>
        Read.Diagnostics;
}
