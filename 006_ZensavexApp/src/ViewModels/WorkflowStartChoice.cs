namespace Zensavex.App.ViewModels;

/// <summary>
/// A workflow offered to start one run of, from the board's "Start a run"
/// menu. Only what the picker shows and identifies the choice by lives here.
/// </summary>
/// <param name="Id">Opaque — <c>WorkflowIdentifier.Id</c>, round-tripped as it was read.</param>
/// <param name="Name">Shown in the picker — the workflow's own display name.</param>
public sealed record WorkflowStartChoice(string Id, string Name)
{
    /// <summary>Exactly what the picker is expected to show and accept.</summary>
    public override string ToString() => Name;
}
