/*
 * Records, under one lock, how a single provider feed enumeration ended: complete, or incomplete
 * with a reason and detail. MarkIncomplete outranks MarkComplete whichever comes first, and
 * BeginTraversal lets each instance be traversed only once.
 */
using Zensavex.Domain.Enums;
using System.Threading;

namespace Zensavex.Domain.Dto;

public sealed class FeedStatus
{
    private readonly Lock _gate = new();
    private bool _complete;
    private bool _incomplete;
    private FeedIncompleteReason _reason;
    private string? _detail;
    private bool _consumed;

    /// <summary>
    /// Incomplete wins regardless of call order, so marking complete and then incomplete reads
    /// false.
    /// </summary>
    public bool IsComplete { get { using (_gate.EnterScope()) return _complete && !_incomplete; } }

    public FeedIncompleteReason? IncompleteReason
    {
        // Before either mark is made, this returns the default enum value rather than null.
        get { using (_gate.EnterScope()) return _complete && !_incomplete ? null : _reason; }
    }

    public string? IncompleteDetail { get { using (_gate.EnterScope()) return _detail; } }

    public void MarkComplete() { using (_gate.EnterScope()) _complete = true; }

    // First-wins: once incomplete, the reason is frozen.
    public void MarkIncomplete(FeedIncompleteReason reason, string? detail = null)
    {
        using (_gate.EnterScope())
        {
            if (_incomplete) return;
            _incomplete = true;
            _reason = reason;
            _detail = detail;
        }
    }

    public void BeginTraversal()
    {
        using (_gate.EnterScope())
        {
            // Any second call throws, including one from another thread.
            if (_consumed) throw new InvalidOperationException(
                "A FeedStatus is single-use: construct a new one per provider feed enumeration.");
            _consumed = true;
        }
    }
}
