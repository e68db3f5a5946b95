namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>One bubble in the setup dialog.</summary>
public sealed record SetupMessage(string Id, SetupMessageKind Kind, string Text, DateTimeOffset At)
{
    /// <summary>An empty line, filled in with an initializer; its time is stamped where it is written.</summary>
    public SetupMessage() : this("", SetupMessageKind.Local, "", default) { }

    /// <summary>
    /// What a line the tool added is about ("history", "stopped", "saved", ...), so the dialog can
    /// give it its icon and find it again; null on the user's and the assistant's own lines.
    /// </summary>
    public string? LocalKind { get; init; }

    /// <summary>True when the line asks the user something rather than reporting.</summary>
    public bool IsQuestion { get; init; }

    /// <summary>The engine that wrote an assistant line; null for the others.</summary>
    public string? Engine { get; init; }
}

/// <summary>A clickable answer in the setup dialog.</summary>
public sealed record SetupOption(string Id, string Label)
{
    /// <summary>The number shown before the label, when the options are numbered; echoed instead of the label.</summary>
    public int? LabelNumber { get; init; }
}
