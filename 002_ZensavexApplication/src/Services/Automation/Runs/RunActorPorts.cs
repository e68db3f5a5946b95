using Zensavex.Application.Services.Automation.Model;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// The shared capabilities the runtime actors work against, bundled as one constructor dependency.
/// </summary>
/// <remarks>
/// <para>
/// The runs generalization turned the per-workflow supervised actor into a family of six small
/// run-runtime actors (message-driven workflow run, one agent step, gate, action, expectation,
/// artifact), each doing one thing and told what to do by another. The capabilities every one of them
/// works against - the run store, the rules gate, the trigger-hook and run-action lookups, the probes, the
/// model, the renderer, the loaded memories and skills, and the logger - live here rather than being
/// repeated on each actor's constructor. Composition (<c>ActorSystemBootstrap</c>) builds one instance and
/// hands it to all six actors.
/// </para>
/// <para>
/// <see cref="Actions"/>, <see cref="FindAction"/>, and <see cref="Probes"/> carry the demo's
/// registry-bound capabilities. Runtime workflow launches do not use those fields: a trigger hook returns
/// a <see cref="RunOutcome"/>, and the registry actor publishes the arguments named by a compound step's
/// <see cref="Zensavex.Domain.Automation.RunSpec"/>. Every field is init-only.
/// </para>
/// </remarks>
public sealed record RunActorPorts
{
    /// <summary>Gets the append-only journal plus current-row run store every run actor writes through.</summary>
    public required IRunStore Store { get; init; }

    /// <summary>Gets the clock that stamps journal entries, so replay never re-reads the ambient clock.</summary>
    public required TimeProvider Time { get; init; }

    /// <summary>Gets the single gate through which every gated operation must pass.</summary>
    public required RulesGate Rules { get; init; }

    /// <summary>
    /// Gets the headless agent step runner - one agent session, driven by bounded tools over the run's
    /// working clone. The model is the <em>member</em> executing a resolved static-step action (the
    /// fix/review pass in the demo), the chain's model seam: its re-prompt loop self-corrects, its driver
    /// is read-only, and no rule check repeats what the tools already enforce; the analyzer <em>gate</em>
    /// stays the honest check, and its findings ride back in the next prompt.
    /// </summary>
    /// <remarks>
    /// The concrete <see cref="Agents"/> here is the tool-driven <see cref="IAgentStepRunner"/>, not the
    /// pure-conversation <see cref="IRunConversation"/> — the type change is what makes a fix member's
    /// actions reach the gate.
    /// </remarks>
    // The agent-step actor's port, deliberately nullable: a rendered catalog with no agent runner
    // registered schedules an AgentStep that resolves Failed when the actor finds no port, where a
    // required init would refuse to build the graph at all. Bootstrap constructs no agent runner, so
    // every supervised pipeline's agent step ends that way - the same honest state the chain held until
    // the agent runner lands; the conversation runner does not implement the type.
    public IAgentStepRunner? Agents { get; init; }

    /// <summary>
    /// Gets the optional run-scoped directory lifecycle gate. Composition supplies it when creating
    /// directories or moving a whole asset into the pinned target parent should be part of the run gate;
    /// file edits still use <see cref="RuleEditor"/>.
    /// </summary>
    public IRunWorkspace? Workspaces { get; init; }

    /// <summary>
    /// Gets the run-conversation capability that loads, validates, and appends to a run's on-disk
    /// conversation; stored as an <em>interface</em> so the persistence-bound store keeps the domain root
    /// free of <c>System.Text.Json</c> (the root builds an artifact from <em>pending pieces</em>, and
    /// persisting the turn stays here).
    /// </summary>
    public IRunConversation? Conversation { get; init; }

    /// <summary>
    /// Gets the named-action registry a trigger hook reads by name, so a workflow launch sits beside the
    /// check actions; the pipeline registry actor caches that composition-time snapshot and serves it
    /// from its own hook, falling back to this list before its first start reply.
    /// </summary>
    public IReadOnlyList<IRunAction> Actions { get; init; } = Array.Empty<IRunAction>();

    /// <summary>Gets the indexed action lookup; the demo passes a constant.</summary>
    public Func<string, IRunAction?> FindAction { get; init; } = _ => null;

    /// <summary>Gets the model-free verification probes a run's verify step consults.</summary>
    public IReadOnlyList<IExpectationProbe> Probes { get; init; } = Array.Empty<IExpectationProbe>();

    /// <summary>Gets the scripted model the agent step reads its replies from.</summary>
    public IHeadlessModel? Model { get; init; }

    /// <summary>Gets the rule editor the agent step routes every mutation through.</summary>
    public IRuleEditor? RuleEditor { get; init; }

    /// <summary>
    /// Gets the run's own read-only memory - the materialized documents the memory-load step wrote into the
    /// run directory - or null when the run declares none; the actors never read the global ambient
    /// <see cref="AutomationMemory"/> a model call reads.
    /// </summary>
    public RunMemoryStore? Memory { get; init; }

    /// <summary>Gets the run's nearest-ancestor artifact list, or null when the run declares none.</summary>
    public RunArtifactCollector? Artifacts { get; init; }

    /// <summary>Gets the run's loaded skills (static instructions plus granted helper scripts), or null when the run declares none.</summary>
    public RunSkillBundle? Skills { get; init; }

    /// <summary>Gets the sink structured rendering messages are delivered to.</summary>
    /// <summary>The gate a delivery run's effects pass; null means the no-server gate.</summary>
    public IExternalEffectGate? ExternalEffects { get; init; }

    /// <summary>Where a finished delivery run is recorded before it is archived.</summary>
    public IExternalRunLedger? ExternalRuns { get; init; }

    /// <summary>Whether an agent can be confined to a sandbox on this machine.</summary>
    public bool SandboxAvailable { get; init; }

    public Microsoft.Extensions.Logging.ILogger Logger { get; init; } = NullLogger.Instance;
}
