namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// One rule built into the app, offered as a starting point during setup.
/// </summary>
/// <param name="Id">The built-in's identifier, reported back when the developer picks it.</param>
/// <param name="Name">The name the developer sees.</param>
/// <param name="Summary">What the rule does, in a line.</param>
/// <param name="TriggerEvent">
/// The event the developer may bind the rule to. Null when the rule has none.
/// </param>
public sealed record WorkflowBuiltInTemplate(
    string Id,
    string Name,
    string Summary,
    string? TriggerEvent = null);
