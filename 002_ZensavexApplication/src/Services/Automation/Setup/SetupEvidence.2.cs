namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>Evidence about the chosen example set (id/title/status names or the passage), shown to the AI.</summary>
public sealed record SetupEvidence(string Observation, string ExampleId, string ExampleText, string Project, string Scope);
