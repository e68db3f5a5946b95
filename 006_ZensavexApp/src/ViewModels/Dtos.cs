using System;
using System.Text;
using Zensavex.App.Services;
using Zensavex.Application.Services;
using Zensavex.Domain.Enums;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Header example: Name "Codex" with IsMissing true gives "Codex (not installed)".
/// </summary>
public sealed record CatalogTabOffer(string Kind, string Name, bool IsMissing)
{
    /// <summary>The menu header: the name, with a note that the program isn't installed.</summary>
    public string Header => IsMissing ? $"{Name} (not installed)" : Name;
}

/// <summary>
/// Per-tab status derived jointly from Zensavex-owned OSC reports and the harness terminal's native progress OSC. A Zensavex report owns
/// the exact state for its tab; untagged terminal progress remains only a fallback for terminals Zensavex did not launch.
/// </summary>
internal sealed class CatalogTerminalStatus
{
    /// <summary>
    /// Each catalog tab carries both normalisers; SawProgramStatus records whether a Zensavex report
    /// has been seen, which decides whether terminal signals are only a fallback.
    /// </summary>
    public CatalogTerminalStatus(string agentKind)
    {
        Reports = new ProgramStatusTabStatus(agentKind, AiHarness.TerminalTabSessionId);
        Signals = new TerminalSignalTabStatus(agentKind);
    }

    public ProgramStatusTabStatus Reports { get; }

    public TerminalSignalTabStatus Signals { get; }

    public bool SawProgramStatus { get; set; }
}

/// <summary>
/// The reusable core of the legacy Zensavex-owned status contract, independent of OSC 9;4 and of any harness spelling:
/// state/kind state flows in, normalized <see cref="Zensavex.Application.Services.AgentStatusEvent"/>s flow out. A program
/// maps its own vendored/native names into the neutral states consumed here. A per-tab instance carries the same hash-equal
/// debounce the OSC mapper has (a reload that replays the current state, or an unchanged leave-busy that erases a shell's
/// per-prompt "cleared", speaks nothing).
/// </summary>
internal class ProgramStatusTabStatus
{
    internal const string FailedError = "failed";
    internal const string ErrorState = "error";

    internal const int MaxWaitingMessageLength = 300;
    internal const int MaxErrorMessageLength = 1000;

    private enum Phase { Boot, Ready, Busy, Done }

    private string AgentKind { get; }
    private readonly Func<string, string> _sessionIdForTab;
    private Phase _phase;
    /// <summary>
    /// Last applied state, kind and message hash; null until the first report, so the first report
    /// is never debounced.
    /// </summary>
    private (string State, string? Kind, int MessageHash)? _last;

    public ProgramStatusTabStatus(string agentKind, Func<string, string> sessionIdForTab)
    {
        AgentKind = agentKind;
        _sessionIdForTab = sessionIdForTab;
    }

    /// <summary>Applies one reported state. <paramref name="messageBase64"/> carries an optional human sentence (UTF-8 base64, newlines allowed).</summary>
    internal Zensavex.Application.Services.AgentStatusEvent? Apply(
        string tabKey, string directory, string state, string? kind, string? messageBase64)
    {
        Zensavex.Application.Services.AgentStatusEvent Event(AgentEventKind eventKind) =>
            new Zensavex.Application.Services.AgentStatusEvent(
                eventKind, directory, Message: string.Empty, SessionId: _sessionIdForTab(tabKey), AgentKind: AgentKind, TabId: tabKey);

        // Debounce: a reload replays `working kind=resume` for a session that's already working, and a shell's cleared per
        // prompt would otherwise reset an in-flight estimate. Same state + kind + message as the last event speaks nothing.
        var signature = (state, kind, messageBase64 is null ? 0 : StringComparer.Ordinal.GetHashCode(messageBase64));
        // Messages are compared by ordinal hash, so two different messages that share a hash count
        // as a repeat and are dropped. A null message hashes to 0, the same as any message whose
        // hash is 0.
        if (_last is { } last && last.State == signature.state && last.Kind == signature.Item2 && last.MessageHash == signature.Item3)
        {
            return null;
        }

        // The signature is recorded even when the switch below returns null, so a repeated ignored
        // report stays silent too.
        _last = signature;
        switch (state)
        {
            case "idle":
            case "clear":
                switch (_phase)
                {
                    // In Boot only "idle" moves to Ready; "clear" before any idle is ignored and
                    // leaves the tab in Boot.
                    case Phase.Boot:
                        // A session resumes idle on its very first occupancy — a genuine prior run has stopped at the prompt.
                        if (state == "idle")
                        {
                            _phase = Phase.Ready;
                            return Event(AgentEventKind.Idle);
                        }
                        return null;
                    case Phase.Busy:
                        // Leaving busy with no success or error event is not proof of success. Claude clears its own
                        // bar while rendering an error response; treating that clear as trailing progress forged success.
                        _phase = Phase.Ready;
                        // Leaving Busy by a clear or idle is reported as an interrupted stop, not
                        // a success.
                        return Event(AgentEventKind.Idle) with { Interrupted = true };
                    default:
                        // Ready and Done both land here, so an idle after "done" does not raise a
                        // second event.
                        return null; // already idle — a harness/shell re-clear of an idle tab is not news
                }

            case "working":
                _phase = Phase.Busy;
                return Event(AgentEventKind.Working);

            case "blocked":
                // An auth block leaves the turn in progress: Zensavex publishes only the neutral pending-auth state.
                if (string.Equals(kind, "auth", StringComparison.Ordinal))
                {
                    // An auth block returns before changing phase, so the tab keeps whatever phase
                    // it had.
                    return null;
                }
                _phase = Phase.Busy;
                return Event(AgentEventKind.Waiting) with { Message = DecodeMessage(messageBase64, MaxWaitingMessageLength, singleLine: true) };

            case "done":
                _phase = Phase.Done;
                return Event(AgentEventKind.Idle);

            case ErrorState:
            case FailedError:
                _phase = Phase.Done;
                // A CLI refused the turn (rate limit, provider failure, or unclassified). `error` is the CLI's own word and the
                // terminal kind shows verbatim, so legacy Zensavex-owned `failed` (same meaning) serves mixed testing installs.
                return Event(AgentEventKind.Idle) with { Error = state, ErrorMessage = DecodeMessage(messageBase64, MaxErrorMessageLength, singleLine: false) };

            default:
                return null; // Unknown or retired provider-native reports are not Zensavex contract.
        }
    }

    /// <summary>Base64 (UTF-8) → trimmed text, capped at <paramref name="maxLength"/>. Null/empty/undecodable → null; newlines kept only when multi-line.</summary>
    internal static string? DecodeMessage(string? base64, int maxLength, bool singleLine)
    {
        // A zero or negative cap yields null without decoding.
        if (string.IsNullOrEmpty(base64) || maxLength <= 0)
        {
            return null;
        }

        string raw;
        try
        {
            // Invalid UTF-8 bytes decode to replacement characters instead of throwing; only bad
            // base64 yields null.
            raw = Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }
        catch (FormatException)
        {
            return null;
        }

        var builder = new StringBuilder(Math.Min(raw.Length, maxLength));
        var pendingSpace = false; // collapse runs of horizontal whitespace to one space / one space (waiting copy is one line)
        foreach (var c in raw)
        {
            // With singleLine set, '\n' falls through to the whitespace branch and becomes a
            // single space.
            if (c == '\n' && !singleLine)
            {
                // Collapse blank-line runs to one paragraph break; drop leading/trailing breaks (the copy is Trim()ed below anyway).
                if (builder.Length > 0)
                {
                    builder.Append('\n');
                }
                pendingSpace = false;
            }
            else if (char.IsWhiteSpace(c))
            {
                // Whitespace before any text is dropped; later runs become one pending space that
                // is written only when a visible character follows.
                pendingSpace = builder.Length > 0;
            }
            else if (char.IsControl(c))
            {
                continue; // strip \r, tabs, and other control junk
            }
            else
            {
                // No space is written right after a paragraph break.
                if (pendingSpace && builder[^1] != '\n')
                {
                    builder.Append(' ');
                }
                pendingSpace = false;
                builder.Append(c);
            }

            // The cap counts characters already written, so the result never exceeds maxLength; a
            // trailing break or space left at the cap is removed by Trim.
            if (builder.Length >= maxLength)
            {
                break; // cap before trimming
            }
        }

        var text = builder.ToString().Trim();
        return text.Length == 0 ? null : text;
    }
}

/// <summary>
/// Normalises a worktree catalog tab's native terminal OSC 9;4 reports into the same <see cref="AgentStatusEvent"/>s that
/// Zensavex-owned program statuses do. It is the harness-agnostic fallback for terminals (a bare shell tab, or any harness without its own reporter) and for
/// harnesses whose own reporter is opt-in. Because OSC 9;4 is an untagged bar state, this fallback trusts it only after
/// Zensavex has actually launched something expected to own the bar in that terminal. Any earlier bar state is a foreign
/// terminal sequence (a pager, editor, monitor, etc.), so it cannot later identify an ordinary shell as an agent.
/// </summary>
internal sealed class TerminalSignalTabStatus
{
    private string _agentKind;

    private enum Phase { Boot, Ready, Working, Waiting, Done }

    private Phase _phase;
    private bool _barUp;
    private (TerminalProgressState Progress, int? Percent)? _lastProgress;
    private string? _waitingText;

    /// <summary>The settle error OSC 9;4 emits after an indeterminate progress that never reported a percent, and the only
    /// finish 9;4 can mean. It is an ordinary turn end with a readable reason, not a failure.</summary>
    internal const string ProgressError = "progress-error";

    public TerminalSignalTabStatus(string agentKind) => _agentKind = agentKind;

    /// <summary>Applies one terminal signal, returning the event it derives, or null.</summary>
    internal AgentStatusEvent? Apply(string tabKey, string directory, TerminalSignal signal)
    {
        AgentStatusEvent Event(AgentEventKind kind) => new AgentStatusEvent(
            kind, directory, Message: string.Empty, SessionId: AiHarness.TerminalTabSessionId(tabKey),
            AgentKind: _agentKind, TabId: tabKey);

        // Ready is the only signal taken in Boot; a second Ready is ignored.
        if (signal.Kind == TerminalSignalKind.Ready)
        {
            if (_phase != Phase.Boot)
            {
                return null; // already synchronized, for example on a tab-strip host switch
            }

            _phase = Phase.Ready;
            return Event(AgentEventKind.Idle);
        }

        if (_phase == Phase.Boot)
        {
            return null; // a foreign bar report predates any terminal Zensavex launched: untrusted. Nothing may clean it up.
        }

        switch (signal.Kind)
        {
            case TerminalSignalKind.Progress:
            {
                var current = (signal.Progress, signal.Percent);
                // An identical state and percent repeats nothing; a changed percent updates
                // _lastProgress but still returns null while Working.
                if (_lastProgress is { } last && last.Progress == current.Progress && last.Percent == current.Percent)
                {
                    return null;
                }

                _lastProgress = current;
                switch (signal.Progress)
                {
                    case TerminalProgressState.Normal:
                    case TerminalProgressState.Indeterminate:
                    case TerminalProgressState.Paused:
                        _barUp = true;
                        if (_phase == Phase.Working)
                        {
                            // Redundant progress report: only the bar's state changed and `_lastProgress` already absorbs
                            // that. The phase is unchanged, so speaking would relabel the tab identically.
                            return null;
                        }

                        _phase = Phase.Working;
                        return Event(AgentEventKind.Working);

                    // An error settle is reported from any phase after Boot, even with no bar up,
                    // and clears the bar.
                    case TerminalProgressState.Error:
                        _barUp = false;
                        _phase = Phase.Done;
                        // An error settle is the same ordinary completion, but with a vocabulary the user can name, so the chip shows
                        // "finished — progress-error" instead of a bare "interrupted". Bare error KIND is the client's settle-OSC
                        // detector, so the word goes in the error-kind field.
                        return Event(AgentEventKind.Idle) with { Error = ProgressError };

                    default: // Remove
                        var barWasUp = _barUp;
                        _barUp = false;
                        // Remove only ends a turn when a bar was up and the tab was Working or
                        // Waiting; otherwise it just lowers the bar.
                        if (!barWasUp || _phase is not (Phase.Working or Phase.Waiting))
                        {
                            return null;
                        }

                        _phase = Phase.Done;
                        return Event(AgentEventKind.Idle);
                }
            }

            case TerminalSignalKind.Notification:
            case TerminalSignalKind.Bell:
                // The bell is the non-textual fallback; it intentionally shares the same waiting state but cannot rewrite the text.
                if (_phase == Phase.Waiting && (signal.Kind == TerminalSignalKind.Bell
                    || string.Equals(signal.Text, _waitingText, StringComparison.Ordinal)))
                {
                    return null;
                }

                _phase = Phase.Waiting;
                _waitingText = signal.Text;
                return Event(AgentEventKind.Waiting) with { Message = signal.Text };

            case TerminalSignalKind.Enter:
                // Only the user acting on a notification can un-wait.
                // Resolve to the phase the turn is actually in: an Enter pressed while the progress bar is still up returns
                // to working, so the Stopped the bar emits when it is removed still lands. With no bar involved (or after it
                // has already gone) it is a plain resolution back to ready.
                if (_phase != Phase.Waiting)
                {
                    return null;
                }

                _waitingText = null;
                // Example: Waiting with the bar still up goes back to Working, so a later Remove
                // still reports Stopped; with no bar it goes to Ready and reports Idle.
                _phase = _barUp ? Phase.Working : Phase.Ready;
                return Event(_barUp ? AgentEventKind.Working : AgentEventKind.Idle);

            default:
                return null;
        }
    }
}
