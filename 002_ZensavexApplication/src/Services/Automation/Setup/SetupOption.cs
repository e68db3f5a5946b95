namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// One held answer to a question. <see cref="Id"/> is what an answer
/// stores; <see cref="Label"/> is what the operator is asked.
/// </summary>
public sealed record SetupOption(string Id, string Label);
