namespace Zensavex.App.Services.Onboarding;

// The directory a harness reads its status from, its display label, the
// profile directory that selected it (if any), and how the shell's own value
// compares.
internal sealed record EffectiveStatusTarget(
    string Kind,
    string Directory,
    string Label,
    string? ClaudeConfigDir,
    StatusTargetConflict Conflict,
    string? ShellDirectory);
