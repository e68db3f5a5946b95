namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>The slice of model-setup decisions the downstream pieces need as plain values.</summary>
/// <param name="Project">Verified source project VSID, or empty until connection setup finds it.</param>
/// <param name="Connection">Verified Zensavex connection, or empty until connection setup creates it.</param>
/// <param name="InProgress">Declared in-progress status IDs.</param>
/// <param name="Testing">Declared testing status IDs.</param>
/// <param name="Returned">Declared returned status IDs.</param>
/// <param name="Done">Declared done status IDs.</param>
/// <param name="OnReturn">On-return action (comment or transition).</param>
/// <param name="ReturnHarness">Global Codex reopening harness.</param>
/// <param name="MergeMode">Balanced merge mode or empty.</param>
/// <param name="MergeStrategy">Balanced merge strategy or empty.</param>
/// <param name="MayComment">Comment write authority.</param>
/// <param name="MayTransition">Transition write authority.</param>
internal sealed record SetupModelRules(
    string Project,
    string Connection,
    System.Collections.Immutable.ImmutableArray<string> InProgress,
    System.Collections.Immutable.ImmutableArray<string> Testing,
    System.Collections.Immutable.ImmutableArray<string> Returned,
    System.Collections.Immutable.ImmutableArray<string> Done,
    string OnReturn,
    string ReturnHarness,
    string MergeMode,
    string MergeStrategy,
    bool MayComment,
    bool MayTransition);
