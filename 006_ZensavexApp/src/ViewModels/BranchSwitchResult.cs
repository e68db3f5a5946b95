namespace Zensavex.App.ViewModels;

/// <summary>
/// Outcome of a successful branch switch, surfaced up to the shell so it can navigate the active tab and
/// show a stash notice. A non-null <see cref="Warning"/> means the switch still succeeded but callers
/// should surface an inform-style warning message to the user.
/// </summary>
public sealed record BranchSwitchResult(string Branch, bool Stashed, string? Warning = null);
