using Zensavex.App.Services;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Application.Services.CodeHosts;
using Zensavex.Domain.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels.Onboarding;

/// <summary>
/// The code-host screen of onboarding: pick a host and connect an account by
/// token or CLI sign-in, or continue with accounts found by a scan. Each
/// service call runs on its own scope.
/// </summary>
public sealed partial class OnboardingCodeHostViewModel : OnboardingScreenViewModel
{
    private readonly IServiceScopeFactory _scopes;
    private readonly Func<Task>? _refreshAccounts;
    private readonly Func<CodeHostChoice> _choice;
    private readonly Dictionary<ProviderKind, bool> _cliAvailable = new();
    private CancellationTokenSource? _reads;
    private bool _userSelected;
    private bool _done;

    public OnboardingCodeHostViewModel(
        IServiceScopeFactory scopes,
        Func<Task>? refreshAccounts,
        Func<CodeHostChoice>? choice = null)
    {
        _scopes = scopes ?? throw new ArgumentNullException(nameof(scopes));
        _refreshAccounts = refreshAccounts;
        _choice = choice ?? (() => CodeHostChoice.Default);
        GitHub = new CodeHostTileViewModel(ProviderKind.GitHub, Select);
        GitLab = new CodeHostTileViewModel(ProviderKind.GitLab, Select);
        AzureDevOps = new CodeHostTileViewModel(ProviderKind.AzureDevOps, Select);
        Tiles = [GitHub, GitLab, AzureDevOps];
        Found = new FoundAccountsViewModel(scopes);
        Found.PropertyChanged += (_, _) => RaiseFound();
        selectedTile = GitHub;
        SelectProgrammatically(GitHub);
    }

    public string Title => "Where does your code live?";

    public string Subtitle =>
        "Connect it, and adding a project starts from your repositories there." +
        " You can connect more accounts later in Settings › Accounts.";

    /// <summary>The cross-host candidate scan, above the form.</summary>
    public FoundAccountsViewModel Found { get; }

    /// <summary>True while the scan has something to show.</summary>
    public bool ShowFoundSection => Found.IsLooking || Found.HasRows;

    /// <summary>The window opens on the scan; the form waits behind the manual link.</summary>
    public bool ShowManual => IsManualOpen || (!Found.IsLooking && !Found.HasRows);

    /// <summary>The reverse: the link shows while the form is behind it.</summary>
    public bool ShowManualLink => !ShowManual;

    [RelayCommand]
    private void OpenManual() => IsManualOpen = true;

    private void RaiseFound()
    {
        OnPropertyChanged(nameof(ShowFoundSection));
        OnPropertyChanged(nameof(ShowManual));
        OnPropertyChanged(nameof(ShowManualLink));
        OnPropertyChanged(nameof(ShowCliButton));
        OnPropertyChanged(nameof(CanContinue));
        ContinueCommand.NotifyCanExecuteChanged();
    }

    public CodeHostTileViewModel GitHub { get; }
    public CodeHostTileViewModel GitLab { get; }
    public CodeHostTileViewModel AzureDevOps { get; }
    public IReadOnlyList<CodeHostTileViewModel> Tiles { get; }

    public string SelectedName => SelectedTile.Name;
    public bool IsSelectedConnected => SelectedTile.IsConnected;

    public string? ConnectedText
    {
        get
        {
            var account = SelectedTile.Account;
            return account is null
                ? null
                : $"Connected to {SelectedName} as {account.DisplayName}{ServerSuffix(account)}";
        }
    }

    public bool ShowForm => !IsSelectedConnected || IsAddingAnother;
    public bool ShowUseAnotherAccount => IsSelectedConnected && !IsAddingAnother;

    public string FormHeading =>
        IsSelectedConnected ? $"Connect another {SelectedName} account" : $"Sign in to {SelectedName}";

    public bool HasAccountsError => AccountsError is not null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowManual), nameof(ShowManualLink))]
    private bool isManualOpen;

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(SelectedName),
        nameof(IsSelectedConnected), nameof(ConnectedText), nameof(ShowForm),
        nameof(ShowUseAnotherAccount), nameof(ShowCliButton), nameof(CliButtonText), nameof(CliHint),
        nameof(ServerLabel), nameof(ServerWatermark), nameof(ServerRequired),
        nameof(TokenWatermark), nameof(PermissionsText), nameof(CanContinue), nameof(TokenPageText),
        nameof(FormHeading))]
    [NotifyCanExecuteChangedFor(nameof(ContinueCommand), nameof(ConnectCommand), nameof(ImportFromCliCommand))]
    private CodeHostTileViewModel selectedTile;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowForm), nameof(ShowUseAnotherAccount), nameof(ShowCliButton))]
    private bool isAddingAnother;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAccountsError))]
    private string? accountsError;

    [ObservableProperty] private bool isReading;

    /// <summary>True only while the selection moves itself — a scan finishing, say.</summary>
    private bool _selectingProgrammatically;

    /// <summary>The latest activation's work: the accounts read and the scan.</summary>
    internal Task ActivationTask { get; private set; } = Task.CompletedTask;

    public override Task ActivateAsync()
    {
        _reads?.Cancel();
        // Cancelling the previous token first means a read still in flight from an earlier
        // activation stops writing to the tiles once this one starts. The new source is kept in
        // _reads so Deactivate can cancel it.
        var reads = _reads = new CancellationTokenSource();
        // The scan runs once per view model. A later activation only re-reads accounts, so rows
        // the user has checked survive leaving and returning to the screen.
        var scan = Found.HasLooked ? Task.CompletedTask : Found.LookAsync();
        // The task is kept so callers can await the whole activation; it completes only when both
        // the read and the scan have finished.
        return ActivationTask = Task.WhenAll(ReadAsync(reads.Token), scan);
    }

    public override void Deactivate()
    {
        _reads?.Cancel();
        _reads = null;
        IsReading = false;
        Found.Cancel();
    }

    [RelayCommand]
    private Task RetryAccountsAsync() => ActivateAsync();

    private async Task ReadAsync(CancellationToken ct)
    {
        IsReading = true;
        AccountsError = null;
        try
        {
            // Off the UI thread, and freshly scoped: the factory is a singleton and
            // installs are baked when scopes are created.
            var cli = ResolveCli();
            var cliAvailable = cli is null
                ? []
                : await Task.Run(() => new Dictionary<ProviderKind, bool>
                {
                    [ProviderKind.GitHub] = cli.IsAvailable(ProviderKind.GitHub),
                    [ProviderKind.GitLab] = cli.IsAvailable(ProviderKind.GitLab),
                }, ct);
            // A cancelled read leaves _cliAvailable and the tiles as they were, so a newer
            // activation's results are never overwritten by a stale one.
            if (ct.IsCancellationRequested) return;
            // The dictionary is replaced wholesale rather than merged. A CLI that is gone since
            // the last read therefore stops offering its button.
            _cliAvailable.Clear();
            foreach (var (kind, available) in cliAvailable) _cliAvailable[kind] = available;

            var read = await CodeHostAccountsRead.ReadAsync(_scopes, ct);
            if (ct.IsCancellationRequested) return;
            // On error the tiles keep whatever accounts they had before, and only the error text
            // changes; ApplyAccounts is skipped.
            AccountsError = read.Error;
            if (read.Error is null) ApplyAccounts(read.Accounts);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        finally
        {
            // IsReading stays true after cancellation because a newer activation owns the flag
            // now. Deactivate clears it itself.
            if (!ct.IsCancellationRequested) IsReading = false;
            // This is raised even on error or cancellation, so bindings reflect whatever the tiles
            // hold at this point.
            RaiseSelection();
        }
    }

    private CodeHostCliSignIn? ResolveCli()
    {
        try
        {
            // A failing resolve, such as a missing registration or a throwing constructor, counts
            // as "no CLI" rather than an error.
            using var scope = _scopes.CreateScope();
            return scope.ServiceProvider.GetService<CodeHostCliSignIn>();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Tiles gain accounts; a pending user selection wins, otherwise the tile of
    /// the stored choice is selected, else the first connected tile.
    /// Only called after a successful read.
    /// </summary>
    private void ApplyAccounts(IReadOnlyList<CodeHostAccount> accounts)
    {
        // The stored choice only applies when its account is still among those read. A removed
        // account falls back to the first account per host.
        var chosen = _choice() is CodeHostChoice.Account stored
            ? accounts.FirstOrDefault(a => a.AccountId == stored.AccountId)
            : null;
        // Each tile shows the stored account for its host if there is one, else the first account
        // of that kind, else null.
        foreach (var tile in Tiles)
            tile.Account = chosen is not null && chosen.Kind == tile.Kind
                ? chosen
                : accounts.FirstOrDefault(a => a.Kind == tile.Kind);

        // Accounts are still applied above, so a user's pick keeps its tile, but the tile's
        // account may change under it.
        if (_userSelected) return;   // a pending pick wins
        // Tiles.First cannot throw here because every account kind read is assumed to match one of
        // the three tiles; another kind would throw.
        var select = chosen is not null
            ? Tiles.First(t => t.Kind == chosen.Kind)
            : Tiles.FirstOrDefault(t => t.IsConnected);
        if (select is not null) SelectProgrammatically(select);
    }

    /// <summary>
    /// Assigns <see cref="SelectedTile"/> without recording a user choice, so a
    /// later read or scan may still move the selection.
    /// </summary>
    private void SelectProgrammatically(CodeHostTileViewModel tile)
    {
        // The flag is reset in finally, so a throwing IsSelected setter cannot leave later user
        // clicks looking programmatic.
        _selectingProgrammatically = true;
        // Setting IsSelected calls back into Select through the tile, which does the actual
        // selection work.
        try { tile.IsSelected = true; }
        finally { _selectingProgrammatically = false; }
    }

    private void Select(CodeHostTileViewModel tile)
    {
        // Any selection not marked programmatic is taken as the user's. From then on, reads no
        // longer move the selection.
        if (!_selectingProgrammatically) _userSelected = true;
        // Deselecting the other tiles keeps exactly one tile selected, even when the same tile is
        // chosen again.
        foreach (var other in Tiles)
            if (!ReferenceEquals(other, tile)) other.IsSelected = false;
        // Re-selecting the current tile returns here, so the typed token and server survive a
        // repeated click.
        if (ReferenceEquals(SelectedTile, tile)) return;
        SelectedTile = tile;
        // Switching hosts clears the token and server so a credential typed for one host is never
        // submitted to another.
        Token = string.Empty;
        ServerUrl = string.Empty;
        ConnectError = null;
        ScopeWarning = null;
        IsAddingAnother = false;
    }

    /// <summary>
    /// After a read or a connect: the tile's account changed under the derived
    /// properties, so they and the commands depending on them are re-raised.
    /// </summary>
    private void RaiseSelection()
    {
        OnPropertyChanged(nameof(IsSelectedConnected));
        OnPropertyChanged(nameof(ConnectedText));
        OnPropertyChanged(nameof(ShowForm));
        OnPropertyChanged(nameof(ShowUseAnotherAccount));
        OnPropertyChanged(nameof(ShowCliButton));
        OnPropertyChanged(nameof(CanContinue));
        OnPropertyChanged(nameof(FormHeading));
        ContinueCommand.NotifyCanExecuteChanged();
        ImportFromCliCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void UseAnotherAccount() => IsAddingAnother = true;

    /// <summary>The token field's placeholder for the selected kind.</summary>
    public string TokenWatermark => SelectedTile.Kind switch
    {
        ProviderKind.GitHub => "ghp_… personal access token",
        ProviderKind.GitLab => "glpat-… personal access token",
        _ => "Personal access token",
    };

    /// <summary>The server field: GitHub Enterprise Server / self-managed GitLab
    /// / the Azure DevOps organisation, each optional at GitHub and GitLab's cloud
    /// and required at Azure DevOps (whose URL is the identity).</summary>
    public string ServerLabel => SelectedTile.Kind switch
    {
        ProviderKind.GitHub => "GitHub Enterprise",
        ProviderKind.GitLab => "Server",
        _ => "Organization",
    };

    public string ServerWatermark => SelectedTile.Kind switch
    {
        ProviderKind.GitHub => "Optional · https://github.example.com",
        ProviderKind.GitLab => "Optional · https://gitlab.example.com",
        _ => "https://dev.azure.com/your-org",
    };

    /// <summary>True for a host whose server is its identity, so empty is not an answer.</summary>
    public bool ServerRequired => SelectedTile.Kind == ProviderKind.AzureDevOps;

    /// <summary>The button that opens the token page before the token box.</summary>
    public string TokenPageText => SelectedTile.Kind == ProviderKind.AzureDevOps
        ? "Create a token ↗"
        : "Create a token ↗ (permissions ticked)";

    /// <summary>What to tick, in the host's own words — from the same rules the checks use.</summary>
    public string PermissionsText
    {
        get
        {
            // The first flavour listed for the host.
            var flavor = ProviderTokenScopes.For(SelectedTile.Kind).Flavors.FirstOrDefault();
            // A host with no flavours listed gives an empty line instead of a bare "Needs .".
            if (flavor is null) return string.Empty;
            // For example, permissions "repo" and optional "read:org" produce "Needs repo,
            // read:org (optional).".
            var needed = flavor.Permissions.Select(p => p.Optional ? $"{p.Label} (optional)" : p.Label);
            return "Needs " + string.Join(", ", needed) + ".";
        }
    }

    [RelayCommand]
    private async Task OpenTokenPageAsync()
    {
        // A server off the default page's list is where the token has to be made.
        var url = ProviderTokenPages.For(SelectedTile.Kind,
            string.IsNullOrWhiteSpace(ServerUrl) ? null : ServerUrl.Trim());
        try
        {
            using var scope = _scopes.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IFilesystemOpener>().OpenUrlAsync(url);
        }
        catch (Exception ex)
        {
            // The error is shown in the form's error line, since there is no other place to report
            // a failed browser launch.
            ConnectError = $"Couldn't open the browser: {ex.Message}";
        }
    }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConnectCommand))]
    private string token = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConnectCommand))]
    private string serverUrl = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanContinue), nameof(ShowCliButton))]
    [NotifyCanExecuteChangedFor(
        nameof(ConnectCommand), nameof(ImportFromCliCommand), nameof(ContinueCommand), nameof(LocalOnlyCommand))]
    private bool isConnecting;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasConnectError))]
    private string? connectError;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasScopeWarning))]
    private string? scopeWarning;

    /// <summary>
    /// A refresh that failed after a successful connect; the connect stands.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRefreshError))]
    private string? refreshError;

    public bool HasConnectError => ConnectError is not null;
    public bool HasScopeWarning => ScopeWarning is not null;
    public bool HasRefreshError => RefreshError is not null;

    /// <summary>Whichever connect ran last.</summary>
    internal Task ConnectTask { get; private set; } = Task.CompletedTask;

    private bool CanConnect() =>
        !IsConnecting
        && !string.IsNullOrWhiteSpace(Token)
        && (!ServerRequired || !string.IsNullOrWhiteSpace(ServerUrl));

    [RelayCommand(CanExecute = nameof(CanConnect))]
    private Task ConnectAsync()
    {
        var kind = SelectedTile.Kind;
        // The token is captured at the moment of pressing Connect, so edits made during the await
        // don't change what is sent.
        var submitted = Token;
        var server = string.IsNullOrWhiteSpace(ServerUrl) ? null : ServerUrl.Trim();
        return ConnectTask = RunConnectAsync(kind, async accounts =>
        {
            var pat = submitted.Trim();
            var added = kind switch
            {
                ProviderKind.GitHub => await accounts.AddGitHubPatAsync(pat, server),
                ProviderKind.GitLab => await accounts.AddGitLabPatAsync(pat, server),
                _ => await accounts.AddAzureDevOpsPatAsync(pat, server),
            };
            // The field is cleared only if the user hasn't typed something new meanwhile; a fresh
            // entry is kept.
            if (Token == submitted) Token = string.Empty;
            return added;
        });
    }

    /// <summary>Whether the CLI button should exist: the host's CLI is signed in on this machine and the scan hasn't already offered it.</summary>
    public bool ShowCliButton =>
        ShowForm && _cliAvailable.TryGetValue(SelectedTile.Kind, out var available) && available &&
        !Found.Rows.Any(r => r.Kind == SelectedTile.Kind && r.Account.Source == CodeHostCliSignIn.CliFor(r.Kind));

    public string CliButtonText => $"Use {SelectedName} CLI sign-in";

    public string CliHint
    {
        get
        {
            var cli = CodeHostCliSignIn.CliFor(SelectedTile.Kind);
            return cli is null
                ? string.Empty
                : $"Zensavex asks {cli} for the token each time and keeps no copy. Not signed in? Run “{cli} auth login” in a terminal first.";
        }
    }

    private bool CanImportFromCli() => !IsConnecting && CodeHostCliSignIn.CliFor(SelectedTile.Kind) is not null;

    [RelayCommand(CanExecute = nameof(CanImportFromCli))]
    private Task ImportFromCliAsync()
    {
        var kind = SelectedTile.Kind;
        var server = string.IsNullOrWhiteSpace(ServerUrl) ? null : ServerUrl.Trim();
        return ConnectTask = RunConnectAsync(kind, async accounts
            => await (ResolveCli() ?? throw new CodeHostCliSignInException("The CLI sign-in isn't available. Paste a token instead."))
                .ImportAsync(kind, server, accounts, CancellationToken.None));
    }

    private async Task RunConnectAsync(ProviderKind kind, Func<IIntegrationAccountService, Task<IntegrationAccountListItem>> connect)
    {
        IsConnecting = true;
        ConnectError = null;
        ScopeWarning = null;
        RefreshError = null;
        IntegrationAccountListItem account;
        try
        {
            using var scope = _scopes.CreateScope();
            account = await connect(scope.ServiceProvider.GetRequiredService<IIntegrationAccountService>());
        }
        catch (Exception ex)
        {
            // Any failure, including cancellation, ends here as text. The tiles are left untouched
            // and the refresh is skipped.
            ConnectError = ex.Message;
            IsConnecting = false;
            return;
        }
        // The new account replaces the tile's current one for its host, even when that tile is not
        // the selected one.
        Tiles.First(t => t.Kind == kind).Account =
            new CodeHostAccount(account.Id, account.Provider, account.DisplayName, account.BaseUrl);
        ScopeWarning = ProviderTokenScopes.MissingScopesWarning(account.Provider, account.MissingScopes);
        // A credential lacking scopes keeps the card open on the form so the
        // warning stays readable and the invitation to replace it is in reach.
        IsAddingAnother = ScopeWarning is not null;
        // Connecting is cleared before the refresh, so a slow or failing refresh doesn't hold the
        // buttons disabled.
        IsConnecting = false;
        RaiseSelection();
        // A refresh failure becomes RefreshError and never undoes the connect.
        await RefreshAccountsAsync();
    }

    [RelayCommand]
    private Task RetryRefreshAsync() => RefreshAccountsAsync();

    private async Task RefreshAccountsAsync()
    {
        // With no refresh callback the connect simply stands, and no refresh error can occur.
        if (_refreshAccounts is null) return;
        RefreshError = null;
        try { await _refreshAccounts(); }
        catch (Exception ex) { RefreshError = $"Connected, but Zensavex couldn't refresh its views: {ex.Message}"; }
    }

    /// <summary>Connected on this screen and not mid-way through connecting or scanning; or checked in the scan.</summary>
    public bool CanContinue =>
        (IsSelectedConnected || Found.CheckedCount > 0) && !IsConnecting && !Found.IsLooking;

    [RelayCommand(CanExecute = nameof(CanContinue))]
    private Task ContinueAsync()
    {
        // With nothing checked, Continue finishes at once on the selected tile, which may be
        // local-only if it has no account.
        if (Found.CheckedCount == 0)
        {
            FinishWithSelected();
            return Task.CompletedTask;
        }
        return ContinueTask = ConnectFoundThenFinishAsync();
    }

    /// <summary>Whichever Continue went all the way: connect the checked rows, then finish as usual.</summary>
    internal Task ContinueTask { get; private set; } = Task.CompletedTask;

    private async Task ConnectFoundThenFinishAsync()
    {
        IsConnecting = true;
        ConnectError = null;
        RefreshError = null;
        IReadOnlyList<IntegrationAccountListItem> added;
        // An exception from ConnectCheckedAsync propagates out of ContinueTask. The finally still
        // re-enables the buttons.
        try { added = await Found.ConnectCheckedAsync(); }
        finally { IsConnecting = false; }

        // First-in-first-wins per host: walking backwards, the earliest account
        // of each host is assigned last.
        var hosts = added.Where(a => CodeHostKinds.IsCodeHost(a.Provider)).ToList();
        foreach (var item in hosts.AsEnumerable().Reverse())
            Tiles.First(t => t.Kind == item.Provider).Account =
                new CodeHostAccount(item.Id, item.Provider, item.DisplayName, item.BaseUrl);
        // The selection only moves if the user hasn't picked, or if the picked tile is still
        // unconnected. A connected pick stays.
        if (hosts.Count > 0 && (!_userSelected || !IsSelectedConnected))
            SelectProgrammatically(Tiles.First(t => t.Kind == hosts[0].Provider));
        RaiseSelection();

        // The refresh is skipped when nothing was added, so there is no stale refresh error to
        // hold the screen.
        if (added.Count > 0) await RefreshAccountsAsync();
        // Row failures or refresh trouble hold the screen instead of finishing.
        if (Found.Rows.Any(r => r.HasError) || HasRefreshError) return;
        // If every row succeeded, the screen finishes with whatever tile is selected now.
        FinishWithSelected();
    }

    private void FinishWithSelected()
    {
        // A selected tile without an account finishes as local-only, even on Continue.
        if (SelectedTile.Account is { } account)
            Finish(new OnboardingScreenResult.CodeHostDone(
                new CodeHostChoice.Account(account.AccountId),
                $"{SelectedName} · {account.DisplayName}"));
        else
            Finish(new OnboardingScreenResult.CodeHostDone(new CodeHostChoice.LocalOnly(), LocalOnlySummary));
    }

    /// <summary>Summary for the choice the window ends on without a live account.</summary>
    public const string LocalOnlySummary = "Only local projects";

    private bool CanChooseLocalOnly() => !IsConnecting;

    [RelayCommand(CanExecute = nameof(CanChooseLocalOnly))]
    private void LocalOnly() => Finish(new OnboardingScreenResult.CodeHostDone(
        new CodeHostChoice.LocalOnly(), LocalOnlySummary));

    [RelayCommand]
    private void FinishLater() => Finish(new OnboardingScreenResult.FinishLater());

    /// <summary>
    /// Deactivates before completing, so this screen's reads have stopped
    /// touching the card by the time the result is handed on.
    /// </summary>
    private void Finish(OnboardingScreenResult result)
    {
        // _done guards only during the synchronous Complete call. It is reset afterwards, so a
        // later activation can finish again.
        if (_done) return;   // a re-entrant press during completion finishes nothing twice
        _done = true;
        // Deactivating cancels the reads and the scan before the result leaves, so neither can
        // alter tiles after completion.
        Deactivate();
        Complete(result);
        _done = false;
    }

    /// <summary>The server of a non-default host, for the connected line.</summary>
    private static string ServerSuffix(CodeHostAccount account)
    {
        if (!Uri.TryCreate(account.BaseUrl, UriKind.Absolute, out var uri)) return string.Empty;
        var defaults = uri.Host is "api.github.com" or "github.com" or "gitlab.com" or "dev.azure.com";
        return defaults ? string.Empty : $" on {uri.Authority}";
    }
}
