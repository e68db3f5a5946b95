using System;
using System.Globalization;
using System.Threading;
using Zensavex.Application.Dto.FolderSessions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The truthful, cancellable progress card for taking a folder into Zensavex (FT-8). It holds no engine
/// references — the host drives it — so the owning surface couples only at the folder-session service
/// seam. Progress arrives on the UI thread, so every mutation here happens there.
/// </summary>
public sealed partial class FolderSessionPreparationViewModel : ViewModelBase
{
    private readonly CancellationTokenSource _cancellation;

    /// <summary>The agent's session id, once it becomes known, so "Finish setup later" can carry it across.</summary>
    [ObservableProperty]
    private Guid? sessionId;

    /// <summary>The coarse step the lead line names.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCancel))]
    [NotifyCanExecuteChangedFor(nameof(CancelCommand))]
    private FolderSessionPhase phase;

    /// <summary>The single status line — the current step, or the readiness sentence (FT-8 §3).</summary>
    [ObservableProperty]
    private string title;

    [ObservableProperty]
    private string detail = "Checking the folder's repositories";

    /// <summary>The one honest determinate bar (§3.5), 0…1 — a byte fraction when the engine has one.</summary>
    [ObservableProperty]
    private double fraction;

    /// <summary>Movement is real but unmeasured (cloning a remote, snapshotting a worktree) — a quiet sweep (§3.5).</summary>
    [ObservableProperty]
    private bool isIndeterminate = true;

    /// <summary>Cancel is withdrawn while taking the work back, so the actor can never race two moves (§3.4).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCancel), nameof(CancelLabel))]
    [NotifyCanExecuteChangedFor(nameof(CancelCommand))]
    private bool isCancelling;

    /// <summary>The agent is resolved under a short break (FT-12 §3.4); cancel is withdrawn until it ends.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCancel))]
    [NotifyCanExecuteChangedFor(nameof(CancelCommand))]
    private bool isReadyAwaitingBreak;

    /// <summary>The folder being brought in.</summary>
    public string FolderName { get; }

    public string CancelLabel => IsCancelling ? "Cancelling…" : "Cancel";

    /// <summary>
    /// Cancel is offered only while nothing else is already stopping the work: not during a cancel
    /// in flight, not once the agent is resolved under a break, and not while starting points are
    /// recorded or the work is being taken back.
    /// </summary>
    public bool CanCancel =>
        !IsCancelling && !IsReadyAwaitingBreak && Phase is not (FolderSessionPhase.Finishing or FolderSessionPhase.CleaningUp);

    public FolderSessionPreparationViewModel(string folderName, CancellationTokenSource cancellation)
    {
        FolderName = folderName;
        _cancellation = cancellation;
        Title = $"Preparing {folderName}…";
    }

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel()
    {
        // Rechecked because the command can still be invoked directly; a second call would restart
        // the cancelling text and cancel the token again.
        if (!CanCancel) return;
        IsCancelling = true;
        Detail = "Taking back what was made";
        try
        {
            _cancellation.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The host may have already finished and released the token; nothing left to stop.
        }
    }

    /// <summary>Apply one coarse progress snapshot. Called on the UI thread.</summary>
    public void Report(FolderSessionProgress progress)
    {
        // Only the first session id reported is kept; later snapshots with a different or missing
        // id never replace it.
        if (progress.SessionId is { } sessionId && SessionId is null)
        {
            SessionId = sessionId;
        }

        // Set before the switch so CanCancel and the cancel command refresh for the new step
        // before the detail line changes.
        Phase = progress.Phase;

        switch (progress.Phase)
        {
            case FolderSessionPhase.Verifying:
                SetIndeterminate("Checking the folder's repositories");
                break;

            case FolderSessionPhase.Copying:
                // Bytes are the fraction (FT-4 §7.5); a file fraction is the fallback when the engine reports none.
                if (progress.FilesTotal > 0 || progress.BytesTotal > 0)
                {
                    IsIndeterminate = false;
                    // Bytes win when both totals are known. With 5 of 20 files but 300 of 1,200
                    // bytes copied, the bar reads 0.25 from bytes, not files.
                    Fraction = progress.BytesTotal > 0
                        ? Clamp(progress.BytesDone / (double)progress.BytesTotal)
                        : Clamp(progress.FilesDone / (double)progress.FilesTotal);
                    Detail =
                        $"Copying files · {Count(progress.FilesDone)} of {Count(progress.FilesTotal)} · "
                        + $"{FolderScanViewModel.FormatBytes(progress.BytesDone)} of {FolderScanViewModel.FormatBytes(progress.BytesTotal)}";
                }
                else
                {
                    // Neither total is known yet, so a sweep is shown rather than a bar stuck at
                    // zero.
                    SetIndeterminate("Copying files");
                }

                break;

            case FolderSessionPhase.RegisteringRepositories:
                SetRepositoryStep("Adding", "to Zensavex", progress);
                break;

            case FolderSessionPhase.CreatingWorktrees:
                SetRepositoryStep("Creating the", "workspace", progress);
                break;

            case FolderSessionPhase.Finishing:
                SetIndeterminate("Recording the starting point");
                break;

            case FolderSessionPhase.CleaningUp:
                SetIndeterminate("Taking back what was made");
                break;
        }
    }

    /// <summary>The agent is resolved, but the short break is up (FT-12 §3.4): withdraw the abandonment affordances.</summary>
    internal void MarkReadyAwaitingBreak(bool breakIsUp = true)
    {
        IsReadyAwaitingBreak = true;
        IsIndeterminate = false;
        // The bar is pinned full; a later Report call can still move it back, since nothing here
        // blocks one.
        Fraction = 1d;
        Detail = breakIsUp
            ? "Ready. The agent starts when the break ends."
            : "Ready. The agent starts when you come back to it.";
    }

    private void SetRepositoryStep(string verb, string noun, FolderSessionProgress progress)
    {
        // A zero or negative total would divide to NaN or infinity, so the step shows a sweep with
        // a generic sentence instead.
        if (progress.RepositoriesTotal <= 0)
        {
            SetIndeterminate(verb == "Adding" ? "Adding the folder's repositories to Zensavex" : "Creating the repositories' workspaces");
            return;
        }

        IsIndeterminate = false;
        // Fraction counts finished repositories while the detail names the one in progress.
        Fraction = Clamp(progress.RepositoriesDone / (double)progress.RepositoriesTotal);
        var name = string.IsNullOrEmpty(progress.CurrentItem) ? "repository" : progress.CurrentItem;
        // The repository being worked on is one past the finished count, capped so a completed run
        // reads 3 of 3, never 4 of 3.
        var step = Math.Min(progress.RepositoriesDone + 1, progress.RepositoriesTotal);
        Detail = verb == "Adding"
            ? $"Adding {name} {noun} ({step} of {progress.RepositoriesTotal})"
            : $"{verb} {name} {noun} ({step} of {progress.RepositoriesTotal})";
    }

    private void SetIndeterminate(string detail)
    {
        IsIndeterminate = true;
        // Reset so a later determinate step never starts from the previous bar's value.
        Fraction = 0d;
        Detail = detail;
    }

    /// <summary>
    /// NaN from 0/0 becomes 0, and overshoot such as 105 of 100 bytes is held at 1.
    /// </summary>
    private static double Clamp(double value) => double.IsNaN(value) ? 0d : Math.Clamp(value, 0d, 1d);

    /// <summary>
    /// Invariant culture keeps the separator a comma in every locale, so 12345 reads 12,345.
    /// </summary>
    private static string Count(long value) => value.ToString("N0", CultureInfo.InvariantCulture);
}
