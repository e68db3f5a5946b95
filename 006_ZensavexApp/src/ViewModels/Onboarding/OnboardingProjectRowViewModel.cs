using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensavex.App.Services;
using Zensavex.Application.Services.Onboarding;

namespace Zensavex.App.ViewModels.Onboarding;

// Written from its caller, OnboardingProjectViewModel (the project step's rows): defined nowhere in
// the first commit.

/// <summary>
/// One project on the project step: a folder found in an agent's history, chosen with the folder
/// picker or cloned. It carries the check's verdict for its folder, whether it is already in
/// Zensavex, and what adding it would add; the page decides when to check and add.
/// </summary>
public sealed partial class OnboardingProjectRowViewModel : ObservableObject
{
    private readonly OnboardingProjectViewModel _owner;

    internal OnboardingProjectRowViewModel(
        OnboardingProjectViewModel owner,
        string path,
        string name,
        DateTimeOffset? lastUsedAt,
        IEnumerable<ProjectHistoryKind> sources,
        bool fromHistory,
        bool viaChooser)
    {
        _owner = owner;
        Path = path;
        Name = name;
        LastUsedAt = lastUsedAt;
        Sources = sources.ToHashSet();
        FromHistory = fromHistory;
        ViaChooser = viaChooser;
    }

    /// <summary>The folder as found or chosen.</summary>
    public string Path { get; }

    public string Name { get; }

    public DateTimeOffset? LastUsedAt { get; private set; }

    /// <summary>The agents whose history lists this folder.</summary>
    public IReadOnlySet<ProjectHistoryKind> Sources { get; private set; }

    public IReadOnlyList<OnboardingSourceBadge> SourceBadges => OnboardingProjectText.Badges(Sources);

    /// <summary>Listed by a history scan, so a later scan may drop it.</summary>
    public bool FromHistory { get; private set; }

    /// <summary>Chosen with the folder picker, so its check may use the chooser's slot.</summary>
    public bool ViaChooser { get; private set; }

    /// <summary>The check sequence this row's result must match to be kept.</summary>
    internal long Seq;

    internal CancellationTokenSource? CheckCancellation { get; set; }

    internal Task CheckTask { get; set; } = Task.CompletedTask;

    [ObservableProperty]
    private bool isSelected;

    [ObservableProperty]
    private bool isChecked;

    [ObservableProperty]
    private bool isTabStop;

    [ObservableProperty]
    private bool isAdding;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAdded), nameof(WillAddRepository), nameof(WillAddFolder), nameof(CanBeAdded),
        nameof(TargetName), nameof(IsTickable), nameof(IsChecking), nameof(IsInsideRepository))]
    private OnboardingProjectRowState state;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RepositoryName), nameof(TargetName))]
    private ProjectPickVerdict? verdict;

    /// <summary>For a folder inside a repository: whether the user adds the repository or the folder.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WillAddRepository), nameof(WillAddFolder), nameof(CanBeAdded), nameof(TargetName))]
    private OnboardingInsideChoice insideChoice;

    /// <summary>The listed repository a folder inside a repository belongs to, when it is already in Zensavex.</summary>
    [ObservableProperty]
    private Guid? insideRepositoryId;

    /// <summary>What the row says about its folder: the check's message or what was done with it.</summary>
    [ObservableProperty]
    private string? message;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAddError), nameof(ShowRetry))]
    private string? addError;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowRetry))]
    private bool addErrorRetryable;

    /// <summary>The project in Zensavex this row stands for, once known: choosing it needs no add.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WillAddRepository), nameof(WillAddFolder), nameof(CanBeAdded), nameof(IsTickable))]
    private SetupTarget? knownTarget;

    /// <summary>The project the listing or this dialog already added for this folder.</summary>
    internal SetupTarget? Existing { get; private set; }

    /// <summary>Added by this dialog, so it keeps its added state when the pick moves on.</summary>
    public bool AddedThisTime { get; private set; }

    /// <summary>How long a check has gone unanswered, while it is stuck.</summary>
    [ObservableProperty]
    private TimeSpan? stuckFor;

    public bool IsChecking => State is OnboardingProjectRowState.Checking or OnboardingProjectRowState.Stuck;

    public bool IsAdded => State == OnboardingProjectRowState.Added;

    /// <summary>A folder inside a repository: the user says whether to add the repository or the folder.</summary>
    public bool IsInsideRepository => State == OnboardingProjectRowState.InsideRepository;

    public bool HasAddError => AddError is not null;

    public bool ShowRetry => HasAddError && AddErrorRetryable;

    /// <summary>Only a folder not yet in Zensavex can be ticked for adding.</summary>
    public bool IsTickable => !IsAdded && KnownTarget is null;

    public bool WillAddRepository => KnownTarget is null
        && (State == OnboardingProjectRowState.Repository
            || (State == OnboardingProjectRowState.InsideRepository && InsideChoice == OnboardingInsideChoice.Repository));

    public bool WillAddFolder => KnownTarget is null
        && (State == OnboardingProjectRowState.Folder
            || (State == OnboardingProjectRowState.InsideRepository && InsideChoice == OnboardingInsideChoice.Folder));

    public bool CanBeAdded => WillAddRepository || WillAddFolder;

    /// <summary>The repository the folder resolves to, by its folder name; the row's own name otherwise.</summary>
    public string RepositoryName => Verdict?.RepositoryPath is { } repositoryPath
        ? OnboardingProjectText.RepositoryName(repositoryPath)
        : Name;

    /// <summary>What an add would add, by name.</summary>
    public string TargetName => WillAddRepository ? RepositoryName : Name;

    partial void OnIsSelectedChanged(bool value) => _owner.OnRowSelectionChanged(this, value);

    partial void OnIsCheckedChanged(bool value) => _owner.OnRowTickChanged(this, value);

    partial void OnStateChanged(OnboardingProjectRowState value) => _owner.OnRowChanged();

    partial void OnKnownTargetChanged(SetupTarget? value) => _owner.OnRowChanged();

    [RelayCommand]
    private Task RetryAsync() => _owner.RetryRowAsync(this);

    [RelayCommand]
    private void ChooseInside(OnboardingInsideChoice choice) => InsideChoice = choice;

    /// <summary>A check has started: whatever the last one said is gone.</summary>
    internal void BeginCheck()
    {
        Verdict = null;
        Message = null;
        StuckFor = null;
        InsideChoice = OnboardingInsideChoice.None;
        State = OnboardingProjectRowState.Checking;
    }

    /// <summary>The check has gone unanswered for <paramref name="waited"/>.</summary>
    internal void MarkStuck(TimeSpan waited)
    {
        StuckFor = waited;
        Message = "Still checking · " + OnboardingProjectText.Waited(waited);
        State = OnboardingProjectRowState.Stuck;
    }

    /// <summary>Back to an unchecked row; a project it already stands for stays known as Existing.</summary>
    internal void ResetToIdle()
    {
        Verdict = null;
        Message = null;
        StuckFor = null;
        InsideChoice = OnboardingInsideChoice.None;
        InsideRepositoryId = null;
        KnownTarget = null;
        State = Existing is not null ? OnboardingProjectRowState.Added : OnboardingProjectRowState.Idle;
    }

    /// <summary>The history listing already knows this folder as a project in Zensavex.</summary>
    internal void MarkListedAsAdded(SetupTarget target)
    {
        Existing = target;
        Message = "Already in Zensavex";
        State = OnboardingProjectRowState.Added;
    }

    /// <summary>The row stands for <paramref name="target"/>, in Zensavex already or added by this dialog.</summary>
    internal void MarkKnown(SetupTarget target, string message, bool addedThisTime = false)
    {
        Existing = target;
        KnownTarget = target;
        Message = message;
        AddedThisTime |= addedThisTime;
        State = OnboardingProjectRowState.Added;
    }

    internal void MarkAddFailed(string error, bool retryable)
    {
        AddErrorRetryable = retryable;
        AddError = error;
    }

    internal void ClearAddFailure()
    {
        AddErrorRetryable = false;
        AddError = null;
    }

    /// <summary>Takes over another row for the same repository: its sources, last use and origin.</summary>
    internal void Absorb(OnboardingProjectRowViewModel other)
    {
        Sources = Sources.Union(other.Sources).ToHashSet();
        if (other.LastUsedAt > LastUsedAt || LastUsedAt is null)
        {
            LastUsedAt = other.LastUsedAt;
        }
        FromHistory &= other.FromHistory;
        ViaChooser |= other.ViaChooser;
        OnPropertyChanged(nameof(SourceBadges));
        OnPropertyChanged(nameof(LastUsedAt));
    }
}
