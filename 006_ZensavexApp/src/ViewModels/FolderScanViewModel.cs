using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Application.Services;
using Zensavex.Application.Services.FolderSessions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Zensavex.App.ViewModels;

/// <summary>
/// What the picker found out about the folder, shown before the user commits to creating anything. Nothing here
/// creates anything on disk.
/// </summary>
public sealed partial class FolderScanViewModel : ViewModelBase
{
    /// <summary>The number of biggest directories the candidate list offers.</summary>
    internal const int ExclusionCandidateCount = 15;

    private readonly FolderSessionLaunchTarget _target;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly List<string> _exclusions = new();

    // Counts scans rather than keeping a timestamp: two scans can begin and end in the same tick, and only the
    // latest one may win. Every scan finishes on the UI thread, so nothing needs to be locked.
    private int _scanTicket;
    private CancellationToken _cancellation;
    private bool _started;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanProceed))]
    private bool isScanning;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanProceed), nameof(HasScanError))]
    private string? scanError;

    /// <summary>Whether the panel shows its folder-trust hint; the onboarding launch turns it off (its notes carry the trust story).</summary>
    [ObservableProperty]
    private bool showTrustHint = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(CanProceed), nameof(HasScan), nameof(SummaryText), nameof(HasBlockers), nameof(RootBlockerText),
        nameof(HasRootBlocker), nameof(TruncatedIssuesText), nameof(HasTruncatedIssues), nameof(HasDirtyRepositories),
        nameof(DirtyRepositoryCount), nameof(ContinueFromCommittedHeadLabel), nameof(HasRepositories),
        nameof(RepositoriesHeader), nameof(ShowCarriedFilesNote), nameof(ExceedsLimits), nameof(SizeConfirmationLabel))]
    private FolderScanResult? scan;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanProceed))]
    private bool continueFromCommittedHead;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanProceed))]
    private bool isSizeConfirmed;

    // What the confirmation was given for. Checking the box and then excluding less must not carry it over to a
    // copy that is larger than the one the user agreed to.
    private FolderSizeEstimate? _sizeConfirmedFor;

    [ObservableProperty]
    private string? exclusionError;

    public ObservableCollection<FolderScanRepositoryRowViewModel> Repositories { get; } = new();

    public ObservableCollection<FolderScanIssueRowViewModel> Blockers { get; } = new();

    public ObservableCollection<FolderScanIssueRowViewModel> Warnings { get; } = new();

    /// <summary>The biggest folders of the scanned folder offered for exclusion, plus any excluded by hand.</summary>
    public ObservableCollection<FolderExclusionRowViewModel> ExclusionCandidates { get; } = new();

    /// <summary>The scan that is running now, or the one that finished last.</summary>
    internal Task ScanTask { get; private set; } = Task.CompletedTask;

    public FolderScanViewModel(FolderSessionLaunchTarget target, IServiceScopeFactory scopeFactory)
    {
        _target = target;
        _scopeFactory = scopeFactory;
        ScanningText = $"Scanning {target.DisplayName}…";
    }

    public string FolderName => _target.DisplayName;
    public string ScanningText { get; }

    public bool HasScan => Scan is not null;
    public bool HasScanError => ScanError is not null;

    public bool HasRepositories => Scan?.Repositories is { Count: > 0 };

    public string RepositoriesHeader =>
        Scan is null ? string.Empty : $"Repositories found ({Scan.Repositories.Count}): they will be added to Zensavex";

    /// <summary>Repositories that carry uncommitted changes the session can be started from.</summary>
    public int DirtyRepositoryCount => Scan?.Repositories.Count(r => r.UncommittedEntryCount > 0) ?? 0;

    public bool HasDirtyRepositories => DirtyRepositoryCount > 0;

    public string ContinueFromCommittedHeadLabel =>
        DirtyRepositoryCount == 1
            ? "Start 1 repository with uncommitted changes from its last commit"
            : $"Start {DirtyRepositoryCount} repositories with uncommitted changes from their last commit";

    /// <summary>Loose files are carried along, and git never tracks them.</summary>
    public bool ShowCarriedFilesNote => HasRepositories;

    public string SummaryText =>
        Scan is null
            ? string.Empty
            : $"{FormatCount(Scan.Estimate.FileCount, "file")} · {FormatBytes(Scan.Estimate.TotalBytes)}";

    public bool ExceedsLimits => Scan is { ExceedsLimits: true };

    public string SizeConfirmationLabel =>
        Scan is null ? string.Empty : $"This folder is large ({SummaryText}). Copy it anyway";

    public bool HasBlockers => Scan is { CanCreate: false };

    /// <summary>Set when the scanned folder cannot be used as the root of a folder session.</summary>
    public string? RootBlockerText
    {
        get
        {
            // A folder inside a repository counts as usable only when the scan ran in folder mode
            // for that case.
            if (Scan is { } info && !IsUsableRoot(info))
            {
                // The classification's own message is preferred; the generic wording is the
                // fallback.
                return "Zensavex can't open this folder: " + (info.Root.Message ?? DescribeRoot(info.Root));
            }

            return null;
        }
    }

    public bool HasRootBlocker => RootBlockerText is not null;

    public string? TruncatedIssuesText =>
        Scan is { TruncatedIssueCount: > 0 } info ? $"…and {info.TruncatedIssueCount} more." : null;

    public bool HasTruncatedIssues => TruncatedIssuesText is not null;

    public bool HasBlockerRows => Blockers.Count > 0;
    public bool HasWarnings => Warnings.Count > 0;

    public int ExcludedCount => _exclusions.Count;

    public string ExclusionsHeader => _exclusions.Count switch
    {
        0 => "Exclude folders (none excluded)",
        1 => "Exclude folders (1 excluded)",
        var count => $"Exclude folders ({count} excluded)"
    };

    /// <summary>
    /// Proceeding needs a finished, error-free scan without blockers, and any dirty repositories or
    /// oversized copy must be explicitly accepted.
    /// </summary>
    public bool CanProceed =>
        !IsScanning
        && ScanError is null
        && Scan is { } info
        && !HasBlockers
        && (!HasDirtyRepositories || ContinueFromCommittedHead)
        && (!ExceedsLimits || IsSizeConfirmed);

    /// <summary>The scan together with the user's choices, or null before a scan has finished.</summary>
    public FolderSessionLaunchChoices? BuildChoices() =>
        Scan is { } info ? new FolderSessionLaunchChoices(info, ContinueFromCommittedHead, ExceedsLimits && IsSizeConfirmed) : null;

    /// <summary>The first scan, run once when the page is first shown.</summary>
    internal void StartScan(CancellationToken cancellationToken)
    {
        // Only the first call starts a scan and keeps its token; later calls, such as showing the
        // page again, do nothing.
        if (_started)
        {
            return;
        }
        _started = true;
        _cancellation = cancellationToken;
        ScanTask = RunScanAsync();
    }

    [RelayCommand]
    private void RetryScan()
    {
        // Before the first scan there is no cancellation token yet, so a retry waits for
        // StartScan.
        if (_started)
        {
            ScanTask = RunScanAsync();
        }
    }

    private async Task RunScanAsync()
    {
        // The ticket is taken before the first await, so a scan started later always holds a
        // higher number and every older scan drops its result.
        var ticket = ++_scanTicket;
        IsScanning = true;
        ScanError = null;

        FolderScanResult result;
        try
        {
            _cancellation.ThrowIfCancellationRequested();
            using var scope = _scopeFactory.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<IFolderSessionService>();
            // The exclusions are copied, so a change made while this scan runs does not alter the
            // request it already sent.
            result = await service.ScanAsync(
                new FolderScanRequest(_target.SourceRoot, _exclusions.ToList(),
                    _target.UseFolderModeInsideRepository),
                null, _cancellation);
        }
        catch (OperationCanceledException)
        {
            // A cancelled scan that is no longer the latest leaves IsScanning alone, since the
            // newer scan owns it.
            if (ticket == _scanTicket)
            {
                IsScanning = false;
            }
            return;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Scanning folder {FolderId} for a session failed", _target.FolderId);
            if (ticket == _scanTicket)
            {
                ScanError = "Couldn't scan " + _target.DisplayName + ": " + ex.Message;
                IsScanning = false;
            }
            return;
        }

        // A newer scan has started since this one began; applying this result would overwrite the
        // newer rows with stale ones.
        if (ticket != _scanTicket)
        {
            return;
        }

        ApplyScan(result);
        IsScanning = false;
    }

    /// <summary>Rebuilds the rows a scan decides: repositories, issues and the list of folders to exclude.</summary>
    private void ApplyScan(FolderScanResult result)
    {
        Repositories.Clear();
        foreach (var repository in result.Repositories)
        {
            Repositories.Add(new FolderScanRepositoryRowViewModel(
                repository.RelativePath,
                repository.HeadBranch ?? "detached at " + repository.HeadSha.Short,
                repository.UncommittedEntryCount > 0,
                repository.UncommittedEntryCount == 1 ? "1 uncommitted" : $"{repository.UncommittedEntryCount} uncommitted",
                repository.RegisteredRepositoryId is null ? "Will be added to Zensavex" : "Already in Zensavex"));
        }

        Blockers.Clear();
        Warnings.Clear();
        foreach (var issue in result.Issues)
        {
            var row = new FolderScanIssueRowViewModel(
                issue.RelativePath,
                issue.Message,
                issue.CanBeExcluded && issue.RelativePath.Length > 0,
                issue.Severity == FolderScanIssueSeverity.Blocking);
            (row.IsBlocking ? Blockers : Warnings).Add(row);
        }

        // The candidates are the folder's own content and do not change with the exclusions, so they are read once.
        if (ExclusionCandidates.Count == 0)
        {
            foreach (var dir in result.LargestDirectories.Take(ExclusionCandidateCount))
            {
                AddCandidate(dir.RelativePath, $"{FormatCount(dir.FileCount, "file")} · {FormatBytes(dir.TotalBytes)}",
                    isRepository: result.Repositories.Any(r => SamePath(r.RelativePath, dir.RelativePath)));
            }
        }

        // A size the user accepted no longer holds once the copy grows past it.
        if (_sizeConfirmedFor is { } confirmedSize
            && (result.Estimate.FileCount > confirmedSize.FileCount || result.Estimate.TotalBytes > confirmedSize.TotalBytes))
        {
            IsSizeConfirmed = false;
        }

        // Scan is set after the rows are rebuilt and the size confirmation is checked, so the
        // notifications it raises see the new rows and the current confirmation.
        Scan = result;
        RaiseRowsDerived();
    }

    private void RaiseRowsDerived()
    {
        OnPropertyChanged(nameof(HasBlockerRows));
        OnPropertyChanged(nameof(HasWarnings));
        OnPropertyChanged(nameof(ExcludedCount));
        OnPropertyChanged(nameof(ExclusionsHeader));
    }

    partial void OnIsSizeConfirmedChanged(bool value)
    {
        // Remembers the estimate the box was ticked against; unticking forgets it, so a later
        // smaller scan cannot revive an old confirmation.
        _sizeConfirmedFor = value ? Scan?.Estimate : null;
    }

    private FolderExclusionRowViewModel AddCandidate(string relativePath, string sizeText, bool isRepository)
    {
        var candidate = new FolderExclusionRowViewModel(
            relativePath,
            sizeText,
            isRepository,
            _exclusions.Any(e => SamePath(e, relativePath)),
            OnCandidateChanged);
        ExclusionCandidates.Add(candidate);
        return candidate;
    }

    private void OnCandidateChanged(FolderExclusionRowViewModel row)
    {
        SetExcluded(row.RelativePath, row.IsExcluded);
    }

    /// <summary>The single entry point for every way an exclusion changes, so the list is never edited from two places.</summary>
    internal void SetExcluded(string relativePath, bool excluded)
    {
        var index = _exclusions.FindIndex(e => SamePath(e, relativePath));
        // Nothing changes when the path is already in the wanted state; without this, a row
        // echoing back its own change would start a second scan.
        if (excluded == index >= 0)
        {
            return;
        }

        if (excluded)
        {
            _exclusions.Add(relativePath);
        }
        else
        {
            _exclusions.RemoveAt(index);
        }

        RaiseRowsDerived();
        // Before StartScan the change is only recorded; the first scan then picks it up.
        if (_started)
        {
            ScanTask = RunScanAsync();
        }
    }

    [RelayCommand]
    private void ExcludeIssue(FolderScanIssueRowViewModel? issue)
    {
        if (issue is null || !issue.CanBeExcluded)
        {
            return;
        }

        ExcludeRelative(issue.RelativePath, string.Empty);
    }

    /// <summary>Lets the user pick a folder to exclude and turns the pick into a path relative to the scanned folder.</summary>
    [RelayCommand]
    private async Task AddExclusionAsync()
    {
        string? picked;
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var picker = scope.ServiceProvider.GetRequiredService<IFolderPicker>();
            picked = await picker.PickFolderAsync("Exclude a folder", CancellationToken.None);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not open the folder picker for an exclusion");
            ExclusionError = "Couldn't open the folder picker: " + ex.Message;
            return;
        }

        // Once the page is cancelled, a pick that returns late is dropped rather than starting a
        // scan.
        if (string.IsNullOrWhiteSpace(picked) || _cancellation.IsCancellationRequested)
        {
            return;
        }

        var root = Scan;
        // The scanned folder may be spelled in up to three ways; a pick can land under any of them.
        var roots = root is null
            ? new[] { _target.SourceRoot }
            : new[] { _target.SourceRoot, root.Root.CanonicalPath, root.Root.PickedPath };
        var repositories = root?.Repositories.Select(r => r.RelativePath).ToList() ?? [];
        string? relativePath = null;
        string? error = null;
        // The first spelling that yields a valid path wins; if none does, the error from the last
        // one tried is shown.
        foreach (var candidate in roots.Distinct(StringComparer.Ordinal))
        {
            if (TryMakeExclusion(candidate, picked, repositories, out relativePath, out error))
            {
                break;
            }
            // TryMakeExclusion sets the out path to empty on failure, so it is reset to null to
            // mean no match.
            relativePath = null;
        }

        if (relativePath is null)
        {
            ExclusionError = error;
            return;
        }

        ExclusionError = null;
        ExcludeRelative(relativePath, string.Empty);
    }

    private void ExcludeRelative(string relativePath, string sizeText)
    {
        var candidate = ExclusionCandidates.FirstOrDefault(c => SamePath(c.RelativePath, relativePath));
        // A path that is not yet listed, such as one picked by hand or taken from an issue, gets
        // its own row, so unticking it later goes through the same row.
        candidate ??= AddCandidate(relativePath, sizeText,
            isRepository: Scan?.Repositories.Any(r => SamePath(r.RelativePath, relativePath)) == true);
        // Setting the row goes through OnCandidateChanged to SetExcluded, which records the
        // exclusion and starts the rescan.
        candidate.IsExcluded = true;
    }

    /// <summary>
    /// Turns a folder the user picked into an exclusion path relative to the scanned folder. The folder itself, anything
    /// outside it, and anything inside a repository (other than the whole repository) are refused, so the copy is not
    /// left with a repository whose history says it has everything while a piece of its worktree is missing.
    /// </summary>
    internal static bool TryMakeExclusion(string root, string picked,
        IReadOnlyList<string> repositoryRelativePaths, out string relativePath, out string? error)
    {
        relativePath = string.Empty;
        var normalizedRoot = WorkspacePathMatcher.Normalize(root);
        var normalizedPick = WorkspacePathMatcher.Normalize(picked);
        // An empty root or pick after normalizing is refused before any comparison, since an empty
        // root would make every path look inside it.
        if (normalizedRoot.Length == 0 || normalizedPick.Length == 0)
        {
            error = "Pick a folder inside the folder.";
            return false;
        }

        if (normalizedPick.Equals(normalizedRoot, WorkspacePathMatcher.PathComparison))
        {
            error = "That is the folder itself. Pick a folder inside it.";
            return false;
        }

        if (!WorkspacePathMatcher.IsWithin(normalizedPick, normalizedRoot))
        {
            error = "That folder is outside the folder this session copies. Pick one inside it.";
            return false;
        }

        // IsWithin has already shown the pick lies strictly under the root, so skipping the root
        // plus one separator leaves the relative path. For example, root "/a" and pick "/a/b/c"
        // give "b/c".
        var relative = normalizedPick.Substring(normalizedRoot.Length + 1);
        foreach (var repository in repositoryRelativePaths)
        {
            var repoPath = WorkspacePathMatcher.Normalize(repository);
            // Excluding a repository as a whole is allowed; only a folder strictly inside one is
            // refused.
            if (repoPath.Length > 0 && WorkspacePathMatcher.IsWithin(relative, repoPath)
                                    && !relative.Equals(repoPath, WorkspacePathMatcher.PathComparison))
            {
                error = "That folder is inside the repository " + repoPath + ". Its worktree holds what git tracks; exclude the whole repository instead.";
                return false;
            }
        }

        relativePath = relative;
        error = null;
        return true;
    }

    /// <summary>
    /// Kinds other than a plain directory, or inside a repository in folder mode, block the
    /// session.
    /// </summary>
    private static bool IsUsableRoot(FolderScanResult scan) =>
        scan.Root.Kind == FolderRootKind.PlainFolder
        || scan.Root.Kind == FolderRootKind.InsideRepository && scan.FolderModeInsideRepository;

    private static string DescribeRoot(FolderRootClassification root) => root.Kind switch
    {
        FolderRootKind.RepositoryRoot => "it is a repository now. Add it as a repository instead.",
        FolderRootKind.LinkedWorktreeRoot => "it is a worktree of a repository now.",
        FolderRootKind.InsideRepository => "it is inside a repository now.",
        _ => "it can't be read."
    };

    private static bool SamePath(string a, string b) =>
        string.Equals(WorkspacePathMatcher.Normalize(a), WorkspacePathMatcher.Normalize(b),
            WorkspacePathMatcher.PathComparison);

    /// <summary>
    /// For example, 1 gives "1 file" and 12345 gives "12,345 files".
    /// </summary>
    internal static string FormatCount(long count, string noun) =>
        count == 1 ? "1 " + noun : count.ToString("N0", CultureInfo.InvariantCulture) + " " + noun + "s";

    /// <summary>
    /// Units step by 1024. For example, 1536 bytes gives "2 KB" after rounding, and 1610612736
    /// bytes gives "1.5 GB".
    /// </summary>
    internal static string FormatBytes(long bytes)
    {
        const double KiB = 1024;
        const double MiB = 1024 * 1024;
        const double GiB = 1024 * 1024 * 1024;
        if (bytes < KiB)
        {
            return bytes.ToString(CultureInfo.InvariantCulture) + " B";
        }

        if (bytes < MiB)
        {
            // Rounding can show "1,024 KB" for values just under 1 MiB, because the unit is chosen
            // before rounding.
            return Math.Round(bytes / KiB).ToString("N0", CultureInfo.InvariantCulture) + " KB";
        }

        if (bytes < GiB)
        {
            return Math.Round(bytes / MiB).ToString("N0", CultureInfo.InvariantCulture) + " MB";
        }

        // Gigabytes keep one decimal place, because larger copies are the ones the size
        // confirmation is about.
        return (bytes / GiB).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
    }
}
