using System.IO;
using System.Collections.ObjectModel;
using System.Globalization;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Application.Services.CodeHosts;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
namespace Zensavex.App.ViewModels;
/// <summary>The ViewModel for the clone dialog's list.
///
/// <para>It owns a cancellable load, the search filter and the clone fields for the
/// selected repository.</para>
///
/// <para>Loads through <c>IRemoteRepositoryService</c> from inside the VM directly.
/// Constructing the VM with a null scope factory gives an empty list and no loads.</para>
///
/// <para>The account picker is seeded from the constructor's <c>accounts</c> and
/// re-listable after that; switching accounts cancels and restarts the load.</para></summary>
public sealed partial class RemoteRepositoryPickerViewModel : ViewModelBase
{
    private const int RepositoryCap = 1000;

    /// <summary>Null in tests and design time: no loads.</summary>
    private readonly IServiceScopeFactory? _scopes;
    private CancellationTokenSource? _loadCts;
    private long _loadTicket;
    private bool _loadInterrupted;

    /// <summary>Read once, at the first load: switching accounts does not re-read it.</summary>
    private GitCredentialOverview? _gitSetup;
    private bool _gitSetupRead;

    /// <summary>A user choice wins over the derived default for all future repository
    /// selections. Resetting it on account switch would discard a choice made ten seconds before.</summary>
    private bool _transportChosenByUser;

    /// <summary>Every loaded repository, unfiltered. <see cref="Rows"/> is this list
    /// narrowed by <see cref="SearchText"/>: appended to per arrival while streaming,
    /// rebuilt in one pass when the search changes.</summary>
    private readonly List<RemoteRepositoryRow> _allRows = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProviderName), nameof(Heading), nameof(SearchWatermark))]
    private CodeHostAccount? selectedAccount;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasAccountsError))]
    private string? accountsError;

    [ObservableProperty]
    private string searchText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(HasSelection), nameof(SelectedIsInZensavex), nameof(CanClone), nameof(CanOpenExisting),
        nameof(CanSubmit), nameof(HasHttps), nameof(HasSsh), nameof(SelectedCloneUrl),
        nameof(ShowCloneFields))]
    private RemoteRepositoryRow? selectedRow;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowLoading), nameof(ShowEmpty), nameof(ShowStatusLine), nameof(StatusLine))]
    private bool isLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError), nameof(ShowEmpty), nameof(ShowStatusLine), nameof(StatusLine))]
    private string? errorText;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ShowStatusLine), nameof(StatusLine))]
    private bool isCapped;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanClone), nameof(CanSubmit))]
    private string parentDirectory = string.Empty;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanClone), nameof(CanSubmit))]
    private string name = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsHttps), nameof(IsSsh), nameof(SelectedCloneUrl), nameof(CanClone), nameof(CanSubmit))]
    private CloneTransport transport = CloneTransport.Https;

    public ObservableCollection<CodeHostAccount> Accounts { get; } = [];
    public ObservableCollection<RemoteRepositoryRow> Rows { get; } = [];

    private string _lastAutoName = string.Empty;

    /// <summary>The user's profile folder; the parent box defaults to its "code" folder.</summary>
    internal static string? HomeDirectory => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>The clock the loaded rows are stamped with; injectable so tests can
    /// fix it. The app uses <see cref="DateTime.UtcNow"/>.</summary>
    internal Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

    /// <summary>Design-time and test instance: no scope factory, no accounts, no loads.</summary>
    public RemoteRepositoryPickerViewModel() : this(scopes: null, CodeHostAccountsRead.None) { }

    public RemoteRepositoryPickerViewModel(
        IServiceScopeFactory? scopes, CodeHostAccountsRead accounts, Guid? preferredAccountId = null)
    {
        _scopes = scopes;
        ApplyAccounts(accounts, preferredAccountId);
    }

    /// <summary>Starts the load when first shown; a shown instance with rows keeps them.</summary>
    public Task ActivateAsync()
    {
        _active = true;
        // Re-activation after a seeded load is a no-op; a failed, interrupted or never-run load retries.
        return _allRows.Count > 0 && ErrorText is null && !IsLoading && !_loadInterrupted ? Task.CompletedTask : StartLoad();
    }

    /// <summary>The dialog is leaving this mode: the load is cancelled and its later
    /// arrivals are ignored. The rows already streamed stay.</summary>
    public void Deactivate()
    {
        _active = false;
        _loadInterrupted |= IsLoading;
        _loadCts?.Cancel();
        _loadCts = null;
        // Bumping the ticket makes every pending check in LoadAsync see a mismatch, so rows or
        // errors from a stream that ignores cancellation are dropped rather than applied after the
        // dialog has left this mode.
        _loadTicket++;
        IsLoading = false;
    }

    /// <summary>Replaces the accounts with the read's, seeds the picker's selection, and
    /// fills the parent box with the home folder's "code" folder when it is empty.
    /// Shared by the constructor and <see cref="RetryAccountsAsync"/>.</summary>
    private void ApplyAccounts(CodeHostAccountsRead read, Guid? preferredAccountId)
    {
        Accounts.Clear();
        foreach (var account in read.Accounts)
            Accounts.Add(account);
        AccountsError = read.Error;
        OnPropertyChanged(nameof(ShowAccountPicker));
        OnPropertyChanged(nameof(HasAccounts));

        // Assigned under the gate: a constructor seed that started a load would cancel the
        // activation the dialog is about to run and start a second one next to it.
        _suppressAccountLoad = true;
        try
        {
            // A preferred id that is absent or null falls back to the first account; with no
            // accounts the selection becomes null and a later load shows nothing.
            SelectedAccount = Accounts.FirstOrDefault(a => a.AccountId == preferredAccountId)
                              ?? Accounts.FirstOrDefault();
        }
        finally
        {
            _suppressAccountLoad = false;
        }

        // Only an empty box is filled, so a retried accounts read never overwrites a folder the
        // user picked or typed.
        if (string.IsNullOrEmpty(ParentDirectory))
        {
            var home = HomeDirectory;
            if (!string.IsNullOrEmpty(home))
                ParentDirectory = Path.Combine(home, "code");
        }
    }

    /// <summary>Set while <see cref="ApplyAccounts"/> assigns the selection, so a seed or
    /// a re-read does not start a load of its own.</summary>
    private bool _suppressAccountLoad;

    /// <summary>True between <see cref="ActivateAsync"/> and <see cref="Deactivate"/>.
    /// Only a selection change while active restarts the load.</summary>
    private bool _active;
    partial void OnSelectedAccountChanged(CodeHostAccount? value)
    {
        // Seeding and inactive changes only record the selection; ActivateAsync runs the load for
        // it.
        if (_suppressAccountLoad || !_active)
            return;
        StartLoad();
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    partial void OnSelectedRowChanged(RemoteRepositoryRow? value)
    {
        if (value is null)
            return;
        // An untouched name follows the selection; typing freezes it at whatever is
        // there when the selection changes, so a typed name is never silently overwritten by a pick.
        if (string.IsNullOrEmpty(Name) || string.Equals(Name, _lastAutoName, StringComparison.Ordinal))
        {
            _lastAutoName = value.Name;
            Name = value.Name;
        }

        // Default per repository; a repository with only one protocol makes the other
        // disabled here rather than merely defaulted away from, so the choice must follow the row.
        bool hasHttps = value.Repository.HttpsCloneUrl is not null;
        bool hasSsh = value.Repository.SshCloneUrl is not null;
        // An explicit user choice is kept unless the new row lacks that protocol, in which case it
        // moves to the other one.
        if (!_transportChosenByUser)
        {
            var host = CloneFailureText.HostOf(value.Repository.HttpsCloneUrl
                                               ?? value.Repository.SshCloneUrl);
            Transport = CloneTransportDefaults.Choose(_gitSetup, host, hasHttps, hasSsh);
        }
        else if (Transport == CloneTransport.Https && !hasHttps)
            Transport = CloneTransport.Ssh;
        else if (Transport == CloneTransport.Ssh && !hasSsh)
            Transport = CloneTransport.Https;

        // Raised by hand because a Transport assignment with an unchanged value raises nothing,
        // yet HasHttps and HasSsh just changed with the row.
        OnPropertyChanged(nameof(IsHttps));
        OnPropertyChanged(nameof(IsSsh));
    }

    private void ChooseTransport(CloneTransport transport)
    {
        // Re-selecting the current option does not mark the transport as user-chosen, so the
        // per-repository default keeps applying.
        if (transport == Transport)
            return;
        _transportChosenByUser = true;
        Transport = transport;
    }

    [RelayCommand]
    private Task RetryAsync() => StartLoad();

    /// <summary>The accounts read's own Retry. The list's Retry restarts the repository
    /// enumeration only. Followed by a repository load when the read succeeds, so
    /// "first account added" ends with rows rather than with another click.</summary>
    [RelayCommand]
    private async Task RetryAccountsAsync()
    {
        if (_scopes is null)
            return;
        var read = await CodeHostAccountsRead.ReadAsync(_scopes);
        // The current selection is passed as preferred, so a re-read keeps the account the user
        // was on when it is still listed.
        ApplyAccounts(read, SelectedAccount?.AccountId);
        // An inactive panel only refreshes the accounts; activation will load.
        if (_active && read.Error is null)
            await StartLoad();
    }

    [RelayCommand]
    private async Task BrowseParentAsync()
    {
        if (_scopes is null)
            return;
        try
        {
            using var scope = _scopes.CreateScope();
            var folderPicker = scope.ServiceProvider.GetRequiredService<IFolderPicker>();
            var folder = await folderPicker.PickFolderAsync("Select destination folder");
            if (!string.IsNullOrWhiteSpace(folder))
                ParentDirectory = folder;
        }
        catch { /* picker unavailable */ }
    }

    internal Task LoadTask { get; private set; } = Task.CompletedTask;

    /// <summary>The request to submit, or null when nothing actionable is selected.
    /// Clone only — an existing-connection pick is submitted by
    /// <see cref="AddRepositoryDialogViewModel"/>.</summary>
    public CloneRepositoryRequest? BuildCloneRequest()
    {
        if (!CanClone)
            return null;
        // Trimmed before home expansion so a leading space does not stop a home prefix from being
        // recognised.
        var parent = AddRepositoryDialogViewModel.ExpandHome(ParentDirectory.Trim());
        // CanClone has just proved SelectedCloneUrl non-null.
        return new CloneRepositoryRequest(SelectedCloneUrl!, parent, Name.Trim(), Branch: null);
    }

    private Task StartLoad()
    {
        _loadCts?.Cancel();
        var cts = _loadCts = new CancellationTokenSource();
        // Each load takes a fresh ticket; LoadAsync compares it after every await, so only the
        // newest load may touch rows, errors or IsLoading. A cancelled load that finishes late
        // changes nothing.
        long ticket = ++_loadTicket;
        _loadInterrupted = false;
        _allRows.Clear();
        Rows.Clear();
        // Clearing the selection here also clears the clone URL and disables submit until a row
        // from the new load is picked.
        SelectedRow = null;
        ErrorText = null;
        IsCapped = false;

        var account = SelectedAccount;
        if (_scopes is null || account is null)
        {
            IsLoading = false;
            RaiseListState();
            // LoadTask always holds the latest load, so a caller awaiting it observes the current
            // one rather than a replaced one.
            return LoadTask = Task.CompletedTask;
        }

        IsLoading = true;
        RaiseListState();
        return LoadTask = LoadAsync(account, ticket, cts.Token);
    }

    private async Task LoadAsync(CodeHostAccount account, long ticket, CancellationToken ct)
    {
        try
        {
            using var scope = _scopes!.CreateScope();
            if (!_gitSetupRead)
            {
                // Before the first row: the transport default is derived per repository,
                // and a row's default should not change after it has been shown.
                // An unreadable read is "unconfigured", not a failure of the list itself,
                // and is not read again.
                try
                {
                    _gitSetup = await (scope.ServiceProvider.GetService<IGitCredentialService>()
                                       ?.GetOverviewAsync(ct) ?? Task.FromResult<GitCredentialOverview?>(null));
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    _gitSetup = null;
                }
                _gitSetupRead = true;
                // A switch or Deactivate during the credential read means a newer load owns the
                // list; this one stops before enumerating.
                if (ticket != _loadTicket)
                    return;
            }
            var service = scope.ServiceProvider.GetRequiredService<IRemoteRepositoryService>();
            // One timestamp for the whole load, so every row of a load is stamped alike even when
            // the stream takes long.
            var now = UtcNow();
            await foreach (var item in service.StreamAsync(account.AccountId, ct))
            {
                // Checked per item as well as by the token, since an item can already be in flight
                // when a newer load clears the lists.
                if (ticket != _loadTicket)
                    return;
                var row = new RemoteRepositoryRow(item, now);
                _allRows.Add(row);
                if (Matches(row, SearchText))
                    Rows.Add(row);
                // Batched: the count line updates every 25, and on the first arrival,
                // so the first page is never blank.
                if (_allRows.Count == 1 || _allRows.Count % 25 == 0)
                    RaiseListState();
            }
            if (ticket != _loadTicket)
                return;
            // Set from the full unfiltered count after the stream ends normally, so a cancelled or
            // failed load never shows the cap line. The stream itself is assumed to stop at
            // RepositoryCap; with exactly 1000 rows the cap line shows.
            IsCapped = _allRows.Count >= RepositoryCap;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            if (ticket != _loadTicket)
                return;
            // The typed list failure is shown as worded; anything else gets a frame of
            // its own. Either way Retry is offered — the page is never blank without a way out.
            ErrorText = ex is RemoteRepositoryListException
                ? ex.Message
                : $"Couldn't load repositories: {ex.Message}";
        }
        finally
        {
            // Only the current load may clear IsLoading; a stale one finishing here would
            // otherwise hide the spinner of the load that replaced it.
            if (ticket == _loadTicket)
            {
                IsLoading = false;
                RaiseListState();
            }
        }
    }

    private void ApplyFilter()
    {
        var previous = SelectedRow;
        Rows.Clear();
        foreach (var row in _allRows)
            if (Matches(row, SearchText))
                Rows.Add(row);
        // A selection the filter hid is gone with it; a still-visible one keeps the
        // list's highlight and the detail pane (rows are stable instances per load).
        SelectedRow = previous is not null && Rows.Contains(previous) ? previous : null;
        RaiseListState();
    }

    private static bool Matches(RemoteRepositoryRow row, string search)
        => string.IsNullOrWhiteSpace(search)
           || row.FullName.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase);

    // The list-state properties below depend on the row collections, which raise no
    // property change of their own, so they are raised by hand.
    private void RaiseListState()
    {
        OnPropertyChanged(nameof(ShowLoading));
        OnPropertyChanged(nameof(ShowEmpty));
        OnPropertyChanged(nameof(EmptyText));
        OnPropertyChanged(nameof(ShowStatusLine));
        OnPropertyChanged(nameof(StatusLine));
    }

    // ===== Derived properties (not observable) =====

    public bool ShowAccountPicker => Accounts.Count > 1;
    public bool HasAccounts => Accounts.Count > 0;
    public bool HasAccountsError => AccountsError is not null;
    public string ProviderName => SelectedAccount?.ProviderName ?? "your code host";

    /// <summary>"Your repositories on {host}" — the header names the provider
    /// rather than saying the generic "Repositories".</summary>
    public string Heading => $"Your repositories on {ProviderName}";
    public string SearchWatermark => $"Search {ProviderName} repositories";

    public bool HasSelection => SelectedRow is not null;
    public bool SelectedIsInZensavex => SelectedRow?.IsInZensavex == true;

    /// <summary>Hidden, not disabled, on an in-Zensavex row: there is no clone to
    /// configure when opening it is the whole action.</summary>
    public bool ShowCloneFields => SelectedRow is not { IsInZensavex: true };

    public bool HasError => ErrorText is not null;
    /// <summary>
    /// The spinner shows only before the first row; after that the status line reports progress
    /// instead.
    /// </summary>
    public bool ShowLoading => IsLoading && _allRows.Count == 0;
    public bool ShowEmpty => !IsLoading && ErrorText is null && HasAccounts && Rows.Count == 0;
    /// <summary>
    /// Distinguishes an empty account from a search that hides every loaded row.
    /// </summary>
    public string EmptyText => _allRows.Count == 0
        ? $"No repositories on this {ProviderName} account yet."
        : "No repository matches the search.";
    public bool ShowStatusLine => StatusLine is not null;
    /// <summary>
    /// Loading takes precedence over the cap line; the invariant culture keeps the cap printed as
    /// "1,000" whatever the user's locale.
    /// </summary>
    public string? StatusLine => IsLoading && _allRows.Count > 0 ? $"Loading… {_allRows.Count} so far"
        : IsCapped ? string.Create(CultureInfo.InvariantCulture, $"Showing the first {RepositoryCap:N0} — clone any other one from its URL.")
        : null;

    /// <summary>HTTPS and SSH as two-way radio bindings across two setters — the enum
    /// itself carries no toggled state.</summary>
    public bool IsHttps
    {
        get => Transport == CloneTransport.Https;
        set { if (value) ChooseTransport(CloneTransport.Https); }
    }

    public bool IsSsh
    {
        get => Transport == CloneTransport.Ssh;
        set { if (value) ChooseTransport(CloneTransport.Ssh); }
    }

    /// <summary>False when the selected row has no URL for this transport, so the
    /// option is disabled.</summary>
    public bool HasHttps => SelectedRow is not { } r || r.Repository.HttpsCloneUrl is not null;
    public bool HasSsh => SelectedRow is not { } r || r.Repository.SshCloneUrl is not null;

    /// <summary>The URL to clone from, chosen by transport.</summary>
    public string? SelectedCloneUrl => SelectedRow?.Repository is { } r
        ? (Transport == CloneTransport.Https ? r.HttpsCloneUrl : r.SshCloneUrl)
        : null;

    public bool CanClone =>
        SelectedRow is { IsInZensavex: false }
        && SelectedCloneUrl is not null
        && !string.IsNullOrWhiteSpace(ParentDirectory)
        && !string.IsNullOrWhiteSpace(Name);

    /// <summary>Open an existing Zensavex connection — no clone fields involved.
    /// Handled by <see cref="AddRepositoryDialogViewModel"/>.</summary>
    public bool CanOpenExisting => SelectedRow is { IsInZensavex: true };

    /// <summary>Whether the panel's Add action applies to the selection: clone through
    /// <see cref="BuildCloneRequest"/>, or open the existing one.</summary>
    public bool CanSubmit => CanClone || CanOpenExisting;
}
