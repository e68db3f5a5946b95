namespace Zensavex.Application.Services.Automation.Format;

using System.Collections.Immutable;

/// <summary>Token vocabulary of the scanner/reader automata.</summary>
internal readonly record struct WorkflowToken(WorkflowTokenKind Kind, string Text, WorkflowValueSpan Span)
{
    /// <summary>The word kind carrying exactly this text - the structural-match test.</summary>
    public bool Is(string word) => Kind == WorkflowTokenKind.Identifier && string.Equals(Text, word, StringComparison.Ordinal);
}
