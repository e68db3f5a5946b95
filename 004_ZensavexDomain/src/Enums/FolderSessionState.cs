namespace Zensavex.Domain.Enums;

public enum FolderSessionState
{
    Preparing = 0,
    Ready = 1,
    Running = 2,
    Review = 3,
    /// <summary>
    /// An apply holder owns it. The files are writable and a failure drops
    /// work already landed — the presentation's warning reads off exactly
    /// this value.
    /// </summary>
    Applying = 4,
    /// <summary>
    /// Completed sits between Applying and NeedsRecovery. The numbers are not ordered by lifecycle
    /// stage.
    /// </summary>
    Completed = 5,
    /// <summary>
    /// The holder that owned the work is gone — a restart, a lost root. The
    /// campaign and its edits are saved and the files are closed; Continue
    /// rebuilds against the same baseline.
    /// </summary>
    NeedsRecovery = 6,
    /// <summary>
    /// The planning draft was abandoned — the unapplied side of the shared
    /// lifecycle. A discarded draft keeps its folder and its files; nothing
    /// was written anywhere the campaign planned.
    /// </summary>
    Discarded = 7
}
