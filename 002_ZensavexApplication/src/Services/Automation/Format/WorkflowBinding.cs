namespace Zensavex.Application.Services.Automation.Format;

using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation;

/// <summary>The result of binding a Manifest to a Workflow Engine implementation version.</summary>
/// <param name="Graph">The manifest mapped onto the declarations of the bound version.</param>
/// <param name="Diagnostics">What did not bind.</param>
public sealed record WorkflowBinding(WorkflowGraph Graph, ImmutableArray<WorkflowDiagnostic> Diagnostics);
