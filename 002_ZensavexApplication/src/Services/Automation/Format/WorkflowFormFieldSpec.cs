using Zensavex.Application.Dto.Automation;
using System.Collections.Immutable;

namespace Zensavex.Application.Services.Automation.Format;

/// <summary>Workflow-local declarative form-field descriptor.</summary>
internal sealed record WorkflowFormFieldSpec
{
    /// <summary>Initializes the minimum form-field declaration.</summary>
    /// <param name="Id">Stable field identifier.</param>
    /// <param name="Path">Payload path edited by the field.</param>
    /// <param name="Label">User-facing label.</param>
    /// <param name="Control">Renderer-independent control type.</param>
    public WorkflowFormFieldSpec(string Id, YamlPath Path, string Label, WorkflowFormControl Control)
    {
        // Only these four values are required. Write, Choices, EmptyLabel and the rest are left to
        // object initializers. The array properties default to Empty rather than a default
        // ImmutableArray, so they can be enumerated without a guard. Visible defaults to null and
        // ShowWhenSet defaults to true.
        this.Id = Id;
        this.Path = Path;
        this.Label = Label;
        this.Control = Control;
    }

    /// <summary>Stable field identifier.</summary>
    public string Id { get; init; }

    /// <summary>Payload path edited by the field.</summary>
    public YamlPath Path { get; init; }

    /// <summary>User-facing label.</summary>
    public string Label { get; init; }

    /// <summary>Renderer-independent control type.</summary>
    public WorkflowFormControl Control { get; init; }

    /// <summary>Host write behavior.</summary>
    public WorkflowFormWrite Write { get; init; }

    /// <summary>Explicit choices, if the control uses static choices.</summary>
    public WorkflowFormChoices Choices { get; init; }

    /// <summary>Choice labels, if the control uses static choices.</summary>
    public ImmutableArray<WorkflowFormOption> Labels { get; init; } = ImmutableArray<WorkflowFormOption>.Empty;

    /// <summary>Empty-choice label.</summary>
    public string? EmptyLabel { get; init; }

    /// <summary>Dynamic options source.</summary>
    public string? OptionsSource { get; init; }

    /// <summary>Display unit.</summary>
    public string? Unit { get; init; }

    /// <summary>Placeholder text.</summary>
    public string? Placeholder { get; init; }

    /// <summary>Help text.</summary>
    public string? Help { get; init; }

    /// <summary>Object-list columns.</summary>
    public ImmutableArray<string> Columns { get; init; } = ImmutableArray<string>.Empty;

    /// <summary>Visibility predicate.</summary>
    public Func<WorkflowFormContext, bool>? Visible { get; init; }

    /// <summary>Whether host schema should preserve show-when metadata.</summary>
    public bool ShowWhenSet { get; init; } = true;

    /// <summary>Deconstructs the minimum form-field declaration.</summary>
    /// <param name="Id">Stable field identifier.</param>
    /// <param name="Path">Payload path edited by the field.</param>
    /// <param name="Label">User-facing label.</param>
    /// <param name="Control">Renderer-independent control type.</param>
    public void Deconstruct(out string Id, out YamlPath Path, out string Label, out WorkflowFormControl Control)
    {
        // This covers only the minimum declaration passed to the constructor. Optional properties
        // such as Choices, Visible and ShowWhenSet are not deconstructed, so code that copies a
        // field positionally drops them.
        Id = this.Id;
        Path = this.Path;
        Label = this.Label;
        Control = this.Control;
    }
}
