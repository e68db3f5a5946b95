using System.Diagnostics.CodeAnalysis;
using Zensavex.Application.Dto;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Application.Services;
using Zensavex.Application.Services.FolderSessions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The single entry point for bringing a repository into Zensavex: browse for a local repository or
/// folder that is already on disk, clone one from a remote URL, or pick one from a code host.
///
/// The name defaults to the URL's final segment and follows the URL until the user types one of
/// their own — after which the two are unlinked.
/// </summary>
public partial class AddRepositoryDialogViewModel : ViewModelBase
{
    /// <summary>
    /// How long the typed path has to be still before it is classified, so the check does not
    /// run once per keystroke.
    /// </summary>
    internal static readonly TimeSpan DefaultClassifyDebounce = TimeSpan.FromMilliseconds(300);

    /// <summary>The wait before a typed path is classified. A seam for the tests.</summary>
    internal Func<CancellationToken, Task> ClassifyDebounce { get; set; } =
        ct => Task.Delay(DefaultClassifyDebounce, ct);

    /// <summary>Shown when local paths cannot be added yet.</summary>
    public const string LocalPathUnavailableText = "Local paths are unavailable until a folder check finishes.";

    private readonly IServiceScopeFactory? _scopeFactory;
    private string _lastAutoName = string.Empty;
    private long _classifyTicket;
    private CancellationTokenSource? _classifyCts;
    private bool _classifyImmediately;

    /// <summary>For the designer and tests.</summary>
    public AddRepositoryDialogViewModel()
    {
    }

    public AddRepositoryDialogViewModel(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    /// <param name="accounts">
    /// The stored code-host accounts; decides whether a code-host picker exists at all.
    /// </param>
    /// <param name="opening">
    /// Which tab the dialog opens on.
    /// </param>
    /// <param name="preferredAccountId">
    /// The account the picker opens on.
    /// </param>
    public AddRepositoryDialogViewModel(
        IServiceScopeFactory scopeFactory,
        CodeHostAccountsRead accounts,
        AddRepositoryOpening opening = AddRepositoryOpening.Auto,
        Guid? preferredAccountId = null)
        : this(scopeFactory)
    {
        if (accounts.OffersPicker)
        {
            // The picker is built only when the stored accounts offer one. Picker stays null
            // otherwise, and the provider tab is never offered.
            Picker = new RemoteRepositoryPickerViewModel(scopeFactory, accounts, preferredAccountId);

            // The submit button's label and reachability, and the tab's name, are properties of
            // the picker. Picking a row that is already in Zensavex must not leave a "Clone" button
            // standing over it.
            Picker.PropertyChanged += (_, e) =>
            {
                switch (e.PropertyName)
                {
                    // The picker's submit state and its row's in-Zensavex flag feed this dialog's
                    // button, so their changes are re-raised here.
                    case nameof(RemoteRepositoryPickerViewModel.CanSubmit)
                    or nameof(RemoteRepositoryPickerViewModel.SelectedIsInZensavex):
                        OnPropertyChanged(nameof(CanSubmit));
                        OnPropertyChanged(nameof(SubmitLabel));
                        break;

                    // The tab name depends on the picker's provider and accounts.
                    case nameof(RemoteRepositoryPickerViewModel.ProviderName)
                    or nameof(RemoteRepositoryPickerViewModel.HasAccounts):
                        OnPropertyChanged(nameof(ProviderTabLabel));
                        break;
                }
            };
        }

        // A clone URL opening lands on the clone page; otherwise a host with an account is the
        // richer surface, and without one the dialog opens on the local tab.
        SelectedTab = opening == AddRepositoryOpening.CloneUrl
            ? AddRepositoryTab.CloneUrl
            : Picker is null
                ? AddRepositoryTab.Local
                : AddRepositoryTab.Provider;
    }

    // ---- Code-host picker (third top-level option when HasProviderTab) ----

    /// <summary>
    /// The remote picker's VM when the stored accounts offer a picker; null otherwise.
    /// </summary>
    public RemoteRepositoryPickerViewModel? Picker { get; }

    /// <summary>True when the third tab is available — the storage answered "a picker exists".</summary>
    public bool HasProviderTab => Picker is not null;

    /// <summary>The third tab's name, from the provider's table.</summary>
    public string ProviderTabLabel =>
        Picker is { HasAccounts: true } p
            ? $"From {p.ProviderName}"
            : "From a code host";

    // ---- Lifecycle ----

    /// <summary>Starts the picker's listing load, when there is one.</summary>
    public Task ActivateAsync() => Picker?.ActivateAsync() ?? Task.CompletedTask;

    /// <summary>Cancels the in-flight classification and the picker's in-flight load.</summary>
    public void Deactivate()
    {
        // Cancelling stops both the debounce wait and the service call, because they share one
        // token.
        _classifyCts?.Cancel();
        Picker?.Deactivate();
    }

    /// <summary>
    /// What the user asked for: a local path to add, a clone request, or an existing repository
    /// to open. Exactly one is set; callers route on which.
    /// </summary>
    public AddRepositoryDialogResult? Result { get; private set; }

    /// <summary>
    /// Fires with <c>true</c> on Submit, <c>false</c> on Cancel. The owner runs the clone on a
    /// true.
    /// </summary>
    public Action<bool>? RequestClose { get; set; }

    /// <summary>
    /// Which page the dialog shows. One tab is open at a time. <see cref="IsProviderTab"/> /
    /// <see cref="IsLocalTab"/> / <see cref="IsCloneTab"/> each forward to it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsLocalTab),
        nameof(IsCloneTab),
        nameof(IsProviderTab),
        nameof(CanSubmit),
        nameof(SubmitLabel))]
    private AddRepositoryTab selectedTab = AddRepositoryTab.Local;

    /// <summary>Radio-driven; selectable only when there is a picker.</summary>
    public bool IsProviderTab
    {
        get => SelectedTab == AddRepositoryTab.Provider;
        set
        {
            // A request for the provider tab is ignored when no picker exists, so SelectedTab
            // never names a tab that is not shown.
            if (value && Picker is not null)
                SelectedTab = AddRepositoryTab.Provider;
        }
    }

    /// <summary>Radio-driven: the other <c>IsChecked</c> binding.</summary>
    public bool IsLocalTab
    {
        get => SelectedTab == AddRepositoryTab.Local;
        set
        {
            if (value) SelectedTab = AddRepositoryTab.Local;
            // Unchecking the active radio would leave no tab selected.
            else if (SelectedTab == AddRepositoryTab.Local) SelectedTab = AddRepositoryTab.CloneUrl;
        }
    }

    /// <summary>
    /// The clone-by-URL page: a URL, a destination, a name.
    /// </summary>
    public bool IsCloneTab
    {
        get => SelectedTab == AddRepositoryTab.CloneUrl;
        set
        {
            if (value) SelectedTab = AddRepositoryTab.CloneUrl;
        }
    }

    /// <summary>
    /// The local-tab input. Setting it cancels any in-flight classification before the new one
    /// starts, so a slow check for an old path can never repaint the state under text the user
    /// has since changed.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSubmit))]
    private string localPath = string.Empty;

    /// <summary>
    /// What the typed path was classified as, or <c>null</c> while a classification is in
    /// flight or the path names nothing. Writing it re-derives the visible state AND the
    /// button's label, in one place — that shared seam is what keeps the two from drifting.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(LocalKind),
        nameof(LocalKindText),
        nameof(HasLocalKind),
        nameof(LocalKindIsProblem),
        nameof(SubmitLabel))]
    private FolderRootClassification? localClassification;

    /// <summary>
    /// True while local paths cannot be added. Moves the dialog off the local tab when it
    /// becomes true.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLocalTabEnabled), nameof(CanSubmit))]
    private bool localPathUnavailable;

    /// <summary>The repository URL to clone.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSubmit))]
    private string url = string.Empty;

    /// <summary>The folder the clone is created in.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSubmit))]
    private string parentDirectory = string.Empty;

    /// <summary>The clone's folder name; follows the URL until the user types one of their own.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSubmit))]
    private string name = string.Empty;

    /// <summary>
    /// Completes when the current classification has finished, <i>including</i> its debounce.
    /// Tests await this instead of racing <see cref="Task.Yield"/> against a 300 ms timer.
    /// </summary>
    internal Task LocalClassificationTask { get; private set; } = Task.CompletedTask;

    /// <summary>The classification's verdict, or <c>null</c> while it is in flight.</summary>
    public FolderRootKind? LocalKind => LocalClassification?.Kind;

    /// <summary>
    /// Derived from the text, so a kind without wording counts as having no verdict.
    /// </summary>
    public bool HasLocalKind => LocalKindText is not null;

    /// <summary>
    /// The verdicts that refuse opening. Kept apart from <see cref="HasLocalKind"/> so a refusal
    /// is distinguishable from a plain statement.
    /// </summary>
    public bool LocalKindIsProblem =>
        LocalKind is FolderRootKind.LinkedWorktreeRoot or FolderRootKind.Blocked;

    /// <summary>
    /// The words under the input — what Zensavex could tell about the path, without being asked
    /// to open it. <c>null</c> when there is nothing to say yet (not yet classified, or the
    /// path names nothing).
    /// </summary>
    public string? LocalKindText
    {
        get
        {
            if (LocalClassification is not { } classification)
                return null;

            // Any kind not listed yields null, which hides the hint and makes HasLocalKind false.
            return classification.Kind switch
            {
                FolderRootKind.RepositoryRoot => "Git repository",
                FolderRootKind.PlainFolder => "Folder · agents work right in it",
                FolderRootKind.InsideRepository =>
                    $"Inside the repository {LeafName(classification.RepositoryPath)}",
                FolderRootKind.LinkedWorktreeRoot => "A linked worktree · add its main repository instead",
                FolderRootKind.AlreadyAdded => "Already in Zensavex",
                FolderRootKind.Blocked =>
                    classification.Message
                    ?? FolderRejectedException.MessageFor(
                        classification.Rejection ?? FolderRejection.InsideZensavexData),
                _ => null,
            };
        }
    }

    /// <summary>The submit button's label for the current tab and selection.</summary>
    public string SubmitLabel => IsProviderTab
        ? (Picker?.SelectedIsInZensavex ?? false ? "Open" : "Clone")
        : IsLocalTab
            ? LocalKind switch
            {
                FolderRootKind.RepositoryRoot => "Add repository",
                FolderRootKind.PlainFolder => "Add folder",
                FolderRootKind.AlreadyAdded => "Open",
                _ => "Add",
            }
            : "Clone";

    /// <summary>
    /// The local tab is offered only while <see cref="LocalPathUnavailable"/> is false. Derived
    /// from the flag rather than a second stored value, so nothing has to keep the two in step.
    /// </summary>
    public bool IsLocalTabEnabled => !LocalPathUnavailable;

    /// <summary>
    /// What the view's Submit button binds to. Derived from the selected tab's inputs at read
    /// time, so there is nothing to fall out of sync with selection changes.
    /// </summary>
    public bool CanSubmit => SelectedTab switch
    {
        AddRepositoryTab.Provider => Picker?.CanSubmit ?? false,
        AddRepositoryTab.Local => !string.IsNullOrWhiteSpace(LocalPath) && !LocalPathUnavailable,
        _ => !string.IsNullOrWhiteSpace(Url)
             && !string.IsNullOrWhiteSpace(ParentDirectory)
             && !string.IsNullOrWhiteSpace(Name),
    };

    /// <summary>
    /// Debounces, then asks the folder service what the path is. The debounce and the call run
    /// on one token, so a newer path cancels either of them.
    /// </summary>
    private async Task ClassifyLocalPathAsync(
        string path, long ticket, bool debounce, CancellationToken ct)
    {
        try
        {
            if (debounce)
                await ClassifyDebounce(ct);

            // This first check comes after the debounce. If a newer path arrived during the wait,
            // the folder service is never called for this one.
            if (ct.IsCancellationRequested || ticket != _classifyTicket)
                return;

            FolderRootClassification? classification = null;
            // This is reached only when OnLocalPathChanged found a scope factory, so the
            // null-forgiving operator holds on this path.
            using (IServiceScope scope = _scopeFactory!.CreateScope())
            {
                // Per-call scope, not a held one: a scope must never outlive its use.
                IFolderService? folders = scope.ServiceProvider.GetService<IFolderService>();
                // With no folder service registered, the classification stays null. The path is
                // then shown with no verdict but can still be submitted.
                if (folders is not null)
                    classification = await folders.ClassifyAsync(path, ct);
            }

            // This second check is needed because the service call itself awaited. A newer path
            // may have taken the ticket in the meantime, and writing now would paint an old
            // verdict under new text.
            if (ct.IsCancellationRequested || ticket != _classifyTicket)
                return;
            LocalClassification = classification;
        }
        catch
        {
            // Cancelled or failed: the classification stays blank, which never blocks submitting.
        }
    }

    /// <summary>The last segment of a path, ignoring a trailing separator.</summary>
    private static string LeafName(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return string.Empty;

        // The trailing separator is removed first so a folder path still yields its name. "/a/b/"
        // becomes "/a/b", which gives "b".
        var trimmed = System.IO.Path.TrimEndingDirectorySeparator(path);
        var leaf = System.IO.Path.GetFileName(trimmed);
        // For a root such as "C:\", GetFileName returns empty, so the trimmed path itself is
        // shown.
        return string.IsNullOrEmpty(leaf) ? trimmed : leaf;
    }

    /// <summary>
    /// The ticket check between each await is the whole design. Swapping the token alone
    /// cannot stop a <c>setter</c>'s cancel-then-retoken from being overtaken: while this
    /// debounces, nothing has been cancelled yet, so a newer call would mint its own token
    /// and both writes would land — last one in wins, and the one the user is looking at
    /// can be the earlier path. A stale completion must find that it no longer owns the
    /// question.
    /// </summary>
    partial void OnLocalPathChanged(string value)
    {
        _classifyCts?.Cancel();
        _classifyCts = null;
        // The ticket is bumped before anything else. A classification started for an earlier path
        // still holds the old number, so it finds it no longer matches and drops its answer.
        var ticket = ++_classifyTicket;

        // The old verdict is cleared at once so it never sits under new text. Until the new one
        // arrives, the label falls back to "Add" and the hint text is hidden.
        LocalClassification = null;

        // Without a scope factory (the parameterless constructor) or with a blank path, there is
        // nothing to ask. The completed task lets anyone awaiting LocalClassificationTask return
        // straight away.
        if (_scopeFactory is null || string.IsNullOrWhiteSpace(value))
        {
            LocalClassificationTask = Task.CompletedTask;
            return;
        }

        var cts = new CancellationTokenSource();
        _classifyCts = cts;
        // The flag is read here, inside the LocalPath setter, while BrowseLocalAsync still holds
        // it true. So only a browsed path skips the debounce. The service sees the trimmed path.
        LocalClassificationTask = ClassifyLocalPathAsync(
            value.Trim(), ticket, debounce: !_classifyImmediately, cts.Token);
    }

    /// <summary>The name follows the URL until the user has typed one of their own.</summary>
    partial void OnUrlChanged(string value)
    {
        // The name still follows the URL while it is empty or equal, by ordinal comparison, to the
        // last derived value. If the auto name was "foo" and the user changes it to "bar", later
        // URL edits leave "bar" alone.
        if (string.IsNullOrEmpty(Name) || string.Equals(Name, _lastAutoName, StringComparison.Ordinal))
        {
            var derived = CloneDialogViewModel.DeriveName(value);
            _lastAutoName = derived;
            Name = derived;
        }
    }

    /// <summary>A dialog on the local tab moves to the clone page when local paths become unavailable.</summary>
    partial void OnLocalPathUnavailableChanged(bool value)
    {
        // Moving off the local tab keeps the dialog from sitting on a page that can no longer
        // submit.
        if (value && IsLocalTab)
            SelectedTab = AddRepositoryTab.CloneUrl;
    }

    /// <summary>
    /// Picks a repository or folder and classifies it without the typing debounce.
    /// </summary>
    [RelayCommand]
    private async Task BrowseLocalAsync()
    {
        var selected = await PickFolderAsync("Select a repository or folder");
        // A cancelled or failed pick leaves the current path and its verdict as they were.
        if (string.IsNullOrWhiteSpace(selected)) return;

        // The debounce exists for typing, where the keystroke burst has not ended, not for a
        // choice that is already made.
        _classifyImmediately = true;
        try
        {
            LocalPath = selected;
        }
        finally
        {
            _classifyImmediately = false;
        }
    }

    [RelayCommand]
    private async Task BrowseParentAsync()
    {
        var selected = await PickFolderAsync("Select destination folder");
        // An empty choice keeps the previous destination.
        if (!string.IsNullOrWhiteSpace(selected)) ParentDirectory = selected;
    }

    private async Task<string?> PickFolderAsync(string title)
    {
        // Without a scope factory there is no picker to ask, so browsing does nothing.
        if (_scopeFactory is null)
            return null;

        try
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            // The using declaration disposes the scope only after the picker's await has finished.
            return await scope.ServiceProvider
                .GetRequiredService<IFolderPicker>()
                .PickFolderAsync(title);
        }
        catch
        {
            // Swallow so the dialog stays open.
            return null;
        }
    }

    /// <summary>
    /// Packages the current tab's inputs into <see cref="Result"/> and asks the owner to close.
    /// Each input is trimmed before packaging because users often paste URLs with surrounding
    /// whitespace; the home-expansion of the parent directory also happens here so the operation
    /// sees a path it can hand straight to <c>git clone</c>.
    /// </summary>
    [RelayCommand]
    private void Submit()
    {
        // The command can run without the button, so the same rule is checked again here.
        if (!CanSubmit) return;

        // Whichever tab submits, an in-flight classification has nothing left to answer.
        _classifyCts?.Cancel();

        if (IsProviderTab
            && Picker is { } picker)
        {
            // A row already in Zensavex is opened by its id instead of being cloned a second time.
            if (picker.SelectedRow?.ExistingRepositoryId is { } existingId)
            {
                Result = new AddRepositoryDialogResult(ExistingRepositoryId: existingId);
            }
            else
            {
                CloneRepositoryRequest? request = picker.BuildCloneRequest();
                Result = request is null
                    ? null
                    : new AddRepositoryDialogResult(CloneRequest: request);
            }
            // When the picker cannot build a request, the dialog stays open and Result stays null.
            if (Result is null) return;

            // The picker's load is stopped before the owner closes the dialog.
            picker.Deactivate();
            RequestClose?.Invoke(true);
            return;
        }

        // The parent directory is trimmed before home expansion, so " ~/src" is still recognised
        // as starting with "~".
        CloneRepositoryRequest BuildRequest() => new(
            Url: Url.Trim(),
            ParentDirectory: ExpandHome(ParentDirectory.Trim()),
            Name: Name.Trim());

        // Only one of the local path or the clone request is set, matching the tab that submitted.
        Result = IsLocalTab
            ? new AddRepositoryDialogResult(LocalPath: LocalPath.Trim())
            : new AddRepositoryDialogResult(CloneRequest: BuildRequest());

        RequestClose?.Invoke(true);
    }

    /// <summary>
    /// Rewrites the user's home in <paramref name="path" /> from <c>~</c>. Recognises only
    /// <c>~</c>, <c>~/...</c>, and <c>~\...</c> because user-style <c>~user/...</c> references
    /// are not how this dialog takes input. <paramref name="home" /> defaults to
    /// <see cref="Environment.GetFolderPath" /> with <c>SpecialFolder.UserProfile</c>;
    /// tests override it so they can pin the expected result without depending on the runner's
    /// environment.
    /// </summary>
    internal static string ExpandHome(string path, string? home = null)
    {
        // Only "~", "~/..." and "~\..." are rewritten. Anything else, including "~user/x", is
        // returned untouched.
        if (path != "~" && !path.StartsWith("~/", StringComparison.Ordinal) && !path.StartsWith(@"~\", StringComparison.Ordinal))
            return path;

        home ??= Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // With no known home folder, the path is returned as typed rather than as a partial
        // rewrite.
        if (string.IsNullOrEmpty(home))
            return path;

        // The first two characters are dropped. With home "/home/u", "~/src" becomes
        // "/home/u/src", while "~" and "~/" both become "/home/u".
        return path.Length > 2
            ? System.IO.Path.Combine(home, path[2..])
            : home;
    }

    [RelayCommand]
    private void Cancel()
    {
        // The pending classification and the picker load are stopped before the owner is told the
        // dialog was cancelled.
        Deactivate();
        RequestClose?.Invoke(false);
    }
}
