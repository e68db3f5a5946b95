using System.Collections.Immutable;
using System.Globalization;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// Effect-level idempotency for the crash window between an external effect and its checkpoint (§6.6).
/// <para>
/// A step that creates or posts something records its intention first
/// (<c>ToolInvocation</c> for each <c>ToolSource</c> execution — which is what a <c>Mutate</c> is,
/// leaf or nested — or <c>AgentAnswer</c> for an ask duel) and the effect's result when it is
/// done. On resume, an intention that never resolved is probed — "did it take? find it by its exec,
/// adopt it, never create a twin" — only before a kind of call that is not safe to repeat; a
/// <c>Mutate</c> names its <c>mupdate_issue</c> id (which repeats safely), so probing is bounded by
/// the declared kind, not open-ended. What is never probed is a call that left nothing to find — a
/// slice, a model call — whose finding is sent to every kind.
/// </para>
/// <para>
/// Recording the result is best effort (§6.6 — a save failure leaves the run drainable); the probe
/// is what makes skipping it safe: a duplicate "step N done" note or a second identical GitLab
/// comment is §6.3's accepted window, but a second agent duel is not.
/// </para>
/// </summary>
internal static class EffectLedger
{
    /// <summary>The ledger key of a tool call — exec id, ordinal and what it uses.</summary>
    public static string KeyOf(string execId, int ordinal, string uses) =>
        $"{execId}:{ordinal.ToString(CultureInfo.InvariantCulture)}:{uses}";

    /// <summary>The marker planted in a GitLab comment so the crash window can be probed before repeating (§6.6).</summary>
    public static string MarkerOf(string runId, string execId) => $"[zensavex:{runId}:{execId}]";

    /// <summary>The recorded effect under a key, if any.</summary>
    public static RunEffect? Find(AutomationRun run, string key) =>
        run.Effects.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.Ordinal));

    /// <summary>
    /// Whether a key is settled, and the record otherwise — probing is a decision the caller makes
    /// per kind of call; nothing else records "about to do this for real" when asked.
    /// </summary>
    public static Intention Intend(RunStepContext context, string key, string execId, string kind, string marker)
    {
        // Keys compare ordinally, so exec ids differing only in case are different effects.
        var existing = Find(context.Run, key);
        if (existing is not null)
        {
            // A finished effect is handed back with its recorded result and must not be performed
            // again.
            if (existing.State == RunEffectState.Done)
            {
                return new Intention(existing, Done: true, ProbeFirst: false);
            }
            // An intention that never resolved: the effect may or may not have happened; a probe
            // can find it, but only for kinds whose twin would be a real problem.
            var retry = existing with { State = RunEffectState.Intent, Error = null };
            Put(context, retry);
            context.Note("effect", $"{kind} was intended before; probing before doing it again.", execId,
                data: RunValue.Map(("key", RunValue.Of(key))));
            return new Intention(retry, Done: false, ProbeFirst: true);
        }
        var effect = new RunEffect(key, execId, kind, RunEffectState.Intent, marker, context.Now,
            DoneAt: null, Result: null, Error: null);
        // A first intention is appended before the effect is attempted; the caller must have the
        // run saved before acting for the record to survive a crash.
        context.Run = context.Run with { Effects = context.Run.Effects.Add(effect) };
        return new Intention(effect, Done: false, ProbeFirst: false);
    }

    /// <summary>Record the result of a recorded effect (a no-op for a key that was never recorded).</summary>
    public static void Complete(RunStepContext context, string key, RunValue? result)
    {
        var existing = Find(context.Run, key);
        // A Done record is never overwritten, so a second completion cannot change the recorded
        // result.
        if (existing is null || existing.State == RunEffectState.Done)
        {
            return;
        }
        Put(context, existing with { State = RunEffectState.Done, DoneAt = context.Now, Result = result, Error = null });
        context.Note("effect", $"{existing.Kind} done.", existing.ExecId, data: RunValue.Map(("key", RunValue.Of(key))));
    }

    /// <summary>Record an effect that raised — the step fails; the next attempt probes before repeating.</summary>
    public static void Failed(RunStepContext context, string key, string? error)
    {
        var existing = Find(context.Run, key);
        // Failure never downgrades a Done effect.
        if (existing is null || existing.State == RunEffectState.Done)
        {
            return;
        }
        Put(context, existing with { State = RunEffectState.Failed, Error = error });
    }

    /// <summary>
    /// Replaces the record with the same key in place; a key that is absent is silently ignored, so
    /// Put cannot add effects.
    /// </summary>
    private static void Put(RunStepContext context, RunEffect effect)
    {
        var effects = context.Run.Effects;
        for (var i = 0; i < effects.Length; i++)
        {
            if (string.Equals(effects[i].Key, effect.Key, StringComparison.Ordinal))
            {
                context.Run = context.Run with { Effects = effects.SetItem(i, effect) };
                return;
            }
        }
    }

    public readonly record struct Intention(RunEffect Effect, bool Done, bool ProbeFirst);
}
