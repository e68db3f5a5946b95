using Zensavex.Application.Dto.Automation;
using Zensavex.Application.Services.Automation.Format;

namespace Zensavex.App.ViewModels;

/// <summary>One diagnostic, dressed for the problems panel: a severity and a tone, the location already resolved to line/column (when it has a span),
/// and a way back to the block it is about.</summary>
public sealed partial class WorkflowProblemViewModel
{
    public WorkflowProblemViewModel(bool isError, string message, string? hint, int? line, int? column, int length, string? nodeId = null, string? code = null)
    {
        NodeId = nodeId;
        Code = code;
        IsError = isError;
        Message = message;
        // A blank or whitespace hint becomes null, so <see cref="HasHint"/> is false for it.
        Hint = string.IsNullOrWhiteSpace(hint) ? null : hint;
        Line = line;
        Column = column;
        // A negative length is clamped to 0, so a caller never sees a span shorter than nothing.
        Length = Math.Max(0, length);
    }

    /// <summary>Whether this is an error rather than a warning.</summary>
    public bool IsError { get; }

    /// <summary>The block the diagnostic is about; null when the problem has no node.</summary>
    public string? NodeId { get; }

    public string Message { get; }

    /// <summary>The diagnostic's stable code, when it has one.</summary>
    public string? Code { get; }

    /// <summary>The diagnostic's hint; null when blank.</summary>
    public string? Hint { get; }

    public bool HasHint => Hint is not null;

    /// <summary>1-based line in the text, when the problem has a span; null for a problem with no position.</summary>
    public int? Line { get; }

    /// <summary>1-based column.</summary>
    public int? Column { get; }

    public int Length { get; }

    /// <summary>"Ln 14, Col 7" — how the panel locates it; empty when there is no position to show.</summary>
    public string Location => Line is { } line ? $"Ln {line}, Col {Column ?? 1}" : string.Empty;

    /// <summary>True when the problem has a line to show.</summary>
    public bool HasLocation => Line is not null;

    /// <summary>The row's first line given its location: "Ln 14, Col 7 · the trigger has no event".</summary>
    public string Label => HasLocation ? $"{Location} · {Message}" : Message;

    public NavTone Tone => IsError ? NavTone.Red : NavTone.Amber;

    /// <summary><c>WorkflowProblem-{Line}-{Column}</c>, else the node's id, so a test reads which problem it is about.</summary>
    public string AutomationId => HasLocation ? $"WorkflowProblem-{Line}-{Column}" : NodeId is null ? "WorkflowProblem" : $"WorkflowProblem-{NodeId}";

    /// <summary>Every diagnostic in a parse; a fatal file with YAML diagnostics lists only those.</summary>
    public static IReadOnlyList<WorkflowProblemViewModel> From(WorkflowParseResult parse)
    {
        ArgumentNullException.ThrowIfNull(parse);
        var problems = new List<WorkflowProblemViewModel>();
        // When a fatal parse has YAML diagnostics, only those are listed and the document
        // diagnostics are skipped.
        if (parse.IsFatal && parse.YamlDiagnostics.Length > 0)
        {
            foreach (var d in parse.YamlDiagnostics)
                problems.Add(new WorkflowProblemViewModel(d.Severity == YamlDiagnosticSeverity.Error, d.Message, null, d.Line, d.Column, d.Length));
            return problems;
        }
        foreach (var d in parse.Diagnostics)
        {
            // A diagnostic with no span is expected to give no position, and then its row has
            // neither line nor column.
            var position = d.PositionIn(parse.Read.Lines);
            problems.Add(new WorkflowProblemViewModel(d.IsError, d.Message, d.Hint, position?.Line, position?.Column, d.Span?.Length ?? 0, d.NodeId, d.Code));
        }
        // A fatal parse always names what is wrong, even when it raised no diagnostic.
        if (parse.IsFatal && problems.Count == 0)
            problems.Add(new WorkflowProblemViewModel(true, "The file is not a workflow.", null, 1, 1, 0));
        return problems;
    }

    /// <summary>A document's diagnostics, without positions.</summary>
    public static IReadOnlyList<WorkflowProblemViewModel> From(WorkflowDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var problems = new List<WorkflowProblemViewModel>();
        problems.AddRange(document.Diagnostics.Select(d => new WorkflowProblemViewModel(d.IsError, d.Message, d.Hint, null, null, 0, d.NodeId, d.Code)));
        return problems;
    }

    /// <summary>One text error, as an error at its line and column.</summary>
    public static WorkflowProblemViewModel From(WorkflowTextError error)
    {
        ArgumentNullException.ThrowIfNull(error);
        // A text error always counts as an error and has no span, so its length is 0.
        return new WorkflowProblemViewModel(true, error.Message, null, error.Line, error.Column, 0);
    }
}
