namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>One bubble in the setup dialog.</summary>
public sealed record SetupMessage(string Id, SetupMessageKind Kind, string Text, DateTimeOffset At);

/// <summary>A clickable answer in the setup dialog.</summary>
public sealed record SetupOption(string Id, string Label);
