namespace Zensavex.App.Services.Automation;

/// <summary>
/// One agent the guided-setup hand-off can offer, with its honest note: the label it appears under,
/// whether the open window offers it, and the caption that says so plainly rather than dressing
/// an availability limit up as a choice.
/// </summary>
public sealed record WorkflowSetupAgentChoice(
    string Engine,
    string Label,
    bool IsOffered,
    string Note);

/// <summary>One of an agent's own model choices: its id, as the agent's CLI takes it, and its label.</summary>
public sealed record WorkflowSetupModelChoice(string Id, string Label);

/// <summary>A saved default the hand-off can name: its id, its name, where it lives, and what it pins.</summary>
public sealed record WorkflowSetupProfileChoice(Guid? Id, string Name, string Location, string? Model);
