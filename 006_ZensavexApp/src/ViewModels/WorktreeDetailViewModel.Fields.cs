/*
 * Declares the private state of the worktree detail view model: a service scope factory, history
 * paging values with a fixed page size of 100, four collections of diff lines, and a set of
 * counters, flags, timestamps and cached keys, plus an optional toast service that can be assigned
 * after construction.
 */
using System;
using System.Collections.ObjectModel;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Zensavex.App.Services;
using Zensavex.Application.Dto;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

public partial class WorktreeDetailViewModel : ViewModelBase
{
    /// <summary>
    /// Being readonly, this can be assigned only in a constructor or field initializer.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;

    private const int HistoryPageSize = 100;
    private int _historyOffset;
    private int _fileHistoryLimit;
    private int _graphLimit;
















    private string _repoDefaultBranch;
    private bool _repoDefaultBranchResolved;
    private string _liveHeadBranch;
    private Guid _branchPrChecksPrId;
    private DateTime _lastBranchPrChecksFetchUtc;
    private int _branchPrChecksLoadSequence;















    private string _reviewDiffBase;
    private int _reviewLoadSequence;






    /// <summary>
    /// These four collection references are readonly, so each collection must be changed in place
    /// rather than replaced.
    /// </summary>
    private readonly ObservableCollection<DiffLineViewModel> _prDiffLines;
    private readonly ObservableCollection<DiffLineViewModel> _commitDiffLines;
    private readonly ObservableCollection<DiffLineViewModel> _stashDiffLines;
    private readonly ObservableCollection<DiffLineViewModel> _reviewDiffLines;


































    private bool _pullStrategyLoaded;

















    private DateTime _lastPeriodicReviewUtc;
    private bool _statusRefreshPending;
    private bool _reviewRefreshPending;
    private bool _reviewLoadInFlight;
    private bool _reviewFactsInFlight;
    private ReviewFactsSignature? _reviewFactsSignature;
    private DateTime _lastReviewFactsAttemptUtc;
    private ReviewDiffViewKey _lastReviewDiffKey;
    private string _lastReviewDiffText;
    private int _historyLoadSequence;
    private bool _suppressHistoryReload;
    private int _statusLoadSequence;
    private string _syncProbeError;
    private DiffViewKey _lastDiffKey;

    /// <summary>
    /// The nullable type allows this to hold no toast service, so every use must allow for null.
    /// </summary>
    internal IToastService? Toasts { get; set; }
}
