namespace Zensavex.App.Services.Onboarding;

using Zensavex.Application.Services;

/// <summary>
/// The consent decision for one Agent Status target: enable or skip, plus whether
/// this is a change from a recorded decline — which is what proves the decline had
/// already been read back (see AgentStatusSetupRequest).
/// </summary>
internal sealed record AgentStatusDecision(
    string Kind,
    AgentStatusChoice Choice,
    StatusTargetDecision Detected,
    bool HadDecline);

/// <summary>
/// One atomic settings write plus the ownership records that make it reversible.
/// </summary>
/// <param name="SettingsWrites">Keys written together — the decline flag and its
/// setup marker always travel in the same batch.</param>
/// <param name="Decisions">Every target decided in this gesture, so the caller can
/// log and reconcile each one.</param>
internal sealed record AgentStatusSetupRequest(
    IReadOnlyDictionary<string, string> SettingsWrites,
    IReadOnlyList<AgentStatusDecision> Decisions);
