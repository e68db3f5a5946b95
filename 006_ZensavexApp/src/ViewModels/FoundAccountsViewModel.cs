using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zensavex.Application.Bootstrap;
using Zensavex.Application.Dto;
using Zensavex.Application.Services;
using Zensavex.Application.Services.Accounts;
using Zensavex.Domain.Exceptions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// The found-accounts helper's backing state: runs <see cref="IAccountDiscoveryService"/>, holds
/// the rows it found, and connects the checked ones through exactly the same
/// discovery use case every other entry point goes through — never through
/// <c>IAccountService</c>. Stays in step with the integration accounts while it is
/// open.
/// </summary>
public sealed partial class FoundAccountsViewModel : ObservableObject
{
    private readonly IServiceScopeFactory _scopes;
    private readonly Func<IntegrationAccountListItem, Task>? _afterRowConnect;
    /// <summary>
    /// The token source of the latest look; starting another cancels the previous one so only the
    /// newest result is applied.
    /// </summary>
    private CancellationTokenSource? _look;

    public ObservableCollection<FoundAccountRowViewModel> Rows { get; } = new();

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ShowEmpty))] private bool isLooking;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ShowEmpty))] private bool hasLooked;

    /// <summary>The in-flight look, so a caller (and the tests) can wait for it without sleeping.</summary>
    internal Task LookTask { get; private set; } = Task.CompletedTask;

    public FoundAccountsViewModel(IServiceScopeFactory scopes, Func<IntegrationAccountListItem, Task>? afterRowConnect = null)
    {
        _scopes = scopes ?? throw new ArgumentNullException(nameof(scopes));
        _afterRowConnect = afterRowConnect;

        // Clear and Add on re-look both raise this, keeping the summary properties current as rows
        // are replaced.
        Rows.CollectionChanged += (_, _) => RaiseRows();
    }

    public bool HasRows => Rows.Count > 0;

    /// <summary>Whether there is anything left here to connect at all.</summary>
    public bool HasUnconnected => Rows.Any(r => !r.IsConnected);

    /// <summary>
    /// Counts the same rows ConnectCheckedAsync would attempt, so the header count matches what
    /// Connect does.
    /// </summary>
    public int CheckedCount => Rows.Count(r => r.IsChecked && r.CanCheck);

    /// <summary>"We looked, and found nothing" — as opposed to "we have not looked yet".</summary>
    public bool ShowEmpty => HasLooked && !IsLooking && !HasRows;

    /// <summary>Looks again in place — the same result is shown, updated — without closing the sheet.</summary>
    public Task LookAsync()
    {
        // An older look still running is cancelled; its result is dropped when it returns because
        // its token is checked before Apply.
        _look?.Cancel();
        var look = _look = new CancellationTokenSource();

        return LookTask = RunLookAsync(look.Token);
    }

    /// <summary>The header's Look again button — looking again from where it is.</summary>
    [RelayCommand]
    private Task LookAgainAsync() => LookAsync();

    /// <summary>Stop looking — the sheet was closed.</summary>
    public void Cancel()
    {
        _look?.Cancel();
        _look = null;
        IsLooking = false;
    }

    private async Task RunLookAsync(CancellationToken ct)
    {
        IsLooking = true;
        try
        {
            IReadOnlyList<DiscoveredAccount> found;

            using (var scope = _scopes.CreateScope())
            {
                var discovery = scope.ServiceProvider.GetService<IAccountDiscoveryService>();

                // With no discovery service registered the look ends with an empty list and the
                // empty state shows, rather than throwing.
                found = discovery is null
                    ? Array.Empty<DiscoveredAccount>()
                    : await Task.Run(() => discovery.DiscoverAsync(ct), ct);
            }

            // A newer look or Cancel has taken over; applying here would overwrite its rows.
            if (ct.IsCancellationRequested)
                return;

            Apply(found);
            HasLooked = true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            // Reading a sign-in or its local store failing is not a reason to go on
            // saying "Looking…" forever; show what there is, which may be nothing.
            HasLooked = true;
        }
        finally
        {
            // A cancelled look leaves IsLooking to whichever look replaced it, so the
            // replacement's "Looking…" is not switched off early. Cancel clears it itself.
            if (!ct.IsCancellationRequested)
                IsLooking = false;

            RaiseRows();
        }
    }

    /// <summary>Replaces the rows with what this look found, keeping a tick the user had already made.</summary>
    private void Apply(IReadOnlyList<DiscoveredAccount> found)
    {
        // Snapshot taken before Clear so earlier ticks, typed organizations and errors can be
        // carried to matching new rows.
        var previous = Rows.ToList();

        Rows.Clear();

        foreach (var account in found)
        {
            // Rows get a per-row Connect only when the owner supplied a follow-up for it;
            // otherwise the button stays hidden.
            var row = new FoundAccountRowViewModel(account, _afterRowConnect is null ? null : ConnectRowAsync);

            // Looking again keeps the rows the user has already engaged with — a
            // decision left undone, an organization they typed in, or an account
            // they connected after the first look.
            var prior = previous.FirstOrDefault(p => p.IsSame(account));

            // A row now reported connected keeps none of the old state, so a stale tick or error
            // does not reappear beside it.
            if (prior is not null && !row.IsConnected)
            {
                // Set before the tick, because OnOrganizationUrlChanged may tick the row itself;
                // the prior tick then overrides it.
                row.OrganizationUrl = prior.OrganizationUrl;
                // A carried tick is kept only if the new row can still be checked.
                row.IsChecked = prior.IsChecked && row.CanCheck;
                row.Error = prior.Error;
            }

            // Only these three properties change the header summaries, so other row changes do not
            // re-raise them.
            row.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(FoundAccountRowViewModel.IsChecked)
                    or nameof(FoundAccountRowViewModel.ConnectedAccountId)
                    or nameof(FoundAccountRowViewModel.OrganizationUrl))
                    RaiseRows();
            };

            Rows.Add(row);
        }
    }

    /// <summary>Connects every row that is checked and still unconnected; returns what was added.</summary>
    public async Task<IReadOnlyList<IntegrationAccountListItem>> ConnectCheckedAsync()
    {
        var added = new List<IntegrationAccountListItem>();

        // ToList takes a copy first, since connecting changes row state while the loop is running.
        foreach (var row in Rows.Where(r => r.IsChecked && r.CanCheck).ToList())
        {
            // Rows connect one after another; a failure records an error on its row and the rest
            // still go ahead.
            var account = await ConnectOneAsync(row);
            if (account is not null)
                added.Add(account);
        }

        return added;
    }

    /// <summary>The per-row Connect button — one account, the same settle the header's Connect does for all of them.</summary>
    private async Task ConnectRowAsync(FoundAccountRowViewModel row)
    {
        var account = await ConnectOneAsync(row);

        // The follow-up runs only for a per-row connect that succeeded; the header's bulk path
        // returns its list to the caller instead.
        if (account is not null && _afterRowConnect is not null)
            await _afterRowConnect(account);
    }

    private async Task<IntegrationAccountListItem?> ConnectOneAsync(FoundAccountRowViewModel row)
    {
        // Already connected wins over any stale tick: the same account is never saved
        // twice just because Connect was pressed after a row already connected itself.
        if (row.IsConnected || !row.IsLinkable)
            return null;

        row.IsConnecting = true;
        row.Error = null;

        try
        {
            using var scope = _scopes.CreateScope();
            var discovery = scope.ServiceProvider.GetRequiredService<IAccountDiscoveryService>();

            // Trimmed only for rows still waiting for an organization; other rows pass null and
            // rely on the address the sign-in carried.
            var organization = row.NeedsOrganization ? row.OrganizationUrl.Trim() : null;
            // Not tied to the look's token, so closing the sheet does not abort a connect already
            // under way.
            var added = await discovery.ConnectAsync(row.Account, organization, CancellationToken.None);

            // The sheet stays open, so the tick must not outlive what it ticked —
            // otherwise checking again would connect a second account.
            row.ConnectedAccountId = added.Id;
            row.IsChecked = false;
            return added;
        }
        catch (Exception ex)
        {
            // Every failure becomes row text; nothing is rethrown, so one bad row cannot stop a
            // bulk connect.
            row.Error = ErrorFor(row, ex);
            return null;
        }
        finally
        {
            row.IsConnecting = false;
            RaiseRows();
        }
    }

    /// <summary>Wording that names what was found and points at the setup fallback.</summary>
    internal static string ErrorFor(FoundAccountRowViewModel row, Exception ex)
    {
        switch (ex)
        {
            case AccountConnectException connect:
                if (connect.Failure is AccountConnectFailure.Refused)
                    return $"{row.ProviderName} refused the token {row.Account.Source} gave. "
                           + $"Sign in to {row.Account.Source} again, or connect it with a token instead.";

                return connect.Message;

            case LinkedCredentialUnavailableException unavailable:
                return unavailable.Message;

            case ArgumentException argument:
                // For Azure DevOps a rejected baseUrl means the typed organization address was
                // invalid, so the hint shows the expected shape.
                if (argument.ParamName == "baseUrl" && row.Kind == Zensavex.Domain.Enums.ProviderKind.AzureDevOps)
                    return "Enter the organization's full address, like https://dev.azure.com/contoso.";

                // Strips the " (Parameter 'x')" suffix ArgumentException adds to its message, e.g.
                // "Bad value. (Parameter 'name')" becomes "Bad value.".
                return argument.ParamName is null ? argument.Message : argument.Message.Replace($" (Parameter '{argument.ParamName}')", string.Empty, StringComparison.Ordinal);

            case InvalidOperationException invalid:
                return invalid.Message;

            default:
                return $"Zensavex couldn't connect this {row.ProviderName} account. Try again, or connect it with a token instead.";
        }
    }

    private void RaiseRows()
    {
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(HasUnconnected));
        OnPropertyChanged(nameof(CheckedCount));
        OnPropertyChanged(nameof(ShowEmpty));
    }
}
