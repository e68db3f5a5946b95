namespace Zensavex.App.Services;

// Written from its callers (TerminalSignalScanner, WebTerminalSession, the agent status tracker in
// ViewModels/Dtos.cs): one thing a terminal reported in its output or input.

/// <summary>What a terminal signal reports.</summary>
public enum TerminalSignalKind
{
    /// <summary>Output arrived.</summary>
    Output,
    /// <summary>A BEL character.</summary>
    Bell,
    /// <summary>A desktop notification (OSC 9 / 777 / 99).</summary>
    Notification,
    /// <summary>A progress report (OSC 9;4).</summary>
    Progress,
    /// <summary>Enter was typed.</summary>
    Enter,
    /// <summary>The terminal's program is ready for input.</summary>
    Ready,
}

/// <summary>
/// The OSC 9;4 progress states, in the sequence's own numbering (0 clears the progress).
/// </summary>
public enum TerminalProgressState
{
    Clear = 0,
    Normal = 1,
    Error = 2,
    Indeterminate = 3,
    Paused = 4,
}

/// <param name="Kind">What was reported.</param>
/// <param name="Progress">The progress state; Clear for every kind but Progress.</param>
/// <param name="Percent">The progress percent (0..100), when the sequence carried one.</param>
/// <param name="Text">A notification's text.</param>
public sealed record TerminalSignal(TerminalSignalKind Kind, TerminalProgressState Progress, int? Percent, string? Text);
