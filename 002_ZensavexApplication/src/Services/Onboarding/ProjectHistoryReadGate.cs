namespace Zensavex.Application.Services.Onboarding;

/// <summary>
/// Lets one read of each history source run at a time, across every discovery call in the
/// process: a read that outlived its caller's deadline holds the source until it ends.
/// </summary>
public sealed class ProjectHistoryReadGate
{
    private readonly HashSet<ProjectHistoryKind> _reading = [];
    private readonly object _lock = new();

    /// <summary>Enters the source's gate; false while an earlier read of it is still running.</summary>
    public bool TryEnter(ProjectHistoryKind kind)
    {
        lock (_lock) return _reading.Add(kind);
    }

    /// <summary>Leaves the source's gate once its read has ended.</summary>
    public void Exit(ProjectHistoryKind kind)
    {
        lock (_lock) _reading.Remove(kind);
    }
}
