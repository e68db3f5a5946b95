using System.Collections.Immutable;
using Zensavex.Application.Dto.Automation.Runs;

namespace Zensavex.Application.Services.Automation.Runs;

/// <summary>
/// One routable exit of a node: its key and a description of it.
/// </summary>
public sealed record RunRoute(string Key, string Description);

/// <summary>
/// Where an artifact comes from: the producing node, the worktree it lives in, and the pattern that selects it.
/// </summary>
public sealed record RunArtifactSource(string FromNodeId, string WorktreePath, string Pattern);

/// <summary>What a step did but has not run: commands for the host, the journal, the new truth.</summary>
public sealed record RunStepResult(AutomationRun Run,
    ImmutableArray<RunCommand> Commands,
    ImmutableArray<RunJournalEntry> Journal);
