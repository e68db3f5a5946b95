namespace Zensavex.Application.Services.Automation.Format;

using System.Collections.Immutable;

using Zensavex.Application.Dto.Automation;

/// <summary>One titled group of fields inside a form.</summary>
/// <param name="Title">Optional heading (null for an ungrouped lead section).</param>
/// <param name="Fields">The fields in this section, in display order.</param>
internal sealed record WorkflowFormSectionSpec(
    string? Title,
    ImmutableArray<WorkflowFormFieldSpec> Fields)
{ }
