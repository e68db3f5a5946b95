using System;
using System.Linq;
using System.Threading.Tasks;
using Zensavex.Application.Bootstrap;
using Zensavex.Application.Services.Accounts;
using Zensavex.Application.Services.CodeHosts;
using Zensavex.Domain.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One row in the "I found these" list. Checked with a working sign-in means
/// connecting needs no token; one that needs an organization URL first shows a field
/// next to it instead.
/// </summary>
public sealed partial class FoundAccountRowViewModel : ObservableObject
{
    private readonly Func<FoundAccountRowViewModel, Task>? _connect;

    internal FoundAccountRowViewModel(DiscoveredAccount account, Func<FoundAccountRowViewModel, Task>? connect = null)
    {
        Account = account;
        _connect = connect;
        // Seeded from the account so a row found already connected starts in the connected state;
        // later set by the parent after a successful connect.
        connectedAccountId = account.ConnectedAccountId;

        // A working sign-in is checked the moment we show it — connecting needs no
        // token at all, which is the whole point. Azure DevOps waits
        // for an organization URL it could not find. One already connected stays away
        // from that default, so a re-look does not put a row back up to connect a
        // second time.
        isChecked = IsLinkable
                    && account.State == FoundSignInState.Ready
                    && !account.IsConnected;
    }

    public DiscoveredAccount Account { get; }

    public ProviderKind Kind => Account.Kind;

    public string ProviderName => CodeHostKinds.NameOf(Kind);

    /// <summary>"GitHub · someone", or just "GitHub" when the sign-in named no one.</summary>
    public string Title => string.IsNullOrEmpty(Account.Login)
                           ? ProviderName
                           : ProviderName + " · " + Account.Login;

    /// <summary>Where it was found — and where it would connect to — in one quiet line.</summary>
    public string Detail
    {
        get
        {
            // The account's own host strips scheme, credentials, and path — the same line
            // that would be stored as the account's web address.
            var where = Account.BaseUrl is not null && Uri.TryCreate(Account.BaseUrl, UriKind.Absolute, out var uri)
                            ? (uri.Authority + uri.AbsolutePath).TrimEnd('/')
                            : null;

            var via = string.IsNullOrEmpty(Account.Source) ? null : "via " + Account.Source;

            // Either part may be missing; with neither, the line is empty rather than a stray
            // separator. For example "dev.azure.com/contoso · via Azure CLI".
            return string.Join(" · ", new[] { where, via }.Where(part => part is not null));
        }
    }

    /// <summary>
    /// What the sign-in carried that disqualifies it. Once the same account is
    /// connected this is hidden — "No repository access" beside a row the user has
    /// <em>connected</em> would mean exactly the opposite of what it says.
    /// </summary>
    public string? Note => Account.Note;

    /// <summary>
    /// Reads IsConnected, so it is re-raised whenever ConnectedAccountId changes.
    /// </summary>
    public bool HasNote => Note is not null && !IsConnected;

    /// <summary>Connected once an integration account exists for it — found that way, or connected from this row.</summary>
    public bool IsConnected => ConnectedAccountId is not null;

    /// <summary>
    /// Checkable and connectable at all. A sign-in that could not be copied somewhere
    /// Zensavex can read is reported, not offered a button that can only fail.
    /// </summary>
    public bool IsLinkable => Account.Found.Locator is not null
                              && Account.State is FoundSignInState.Ready or FoundSignInState.NeedsOrganization;

    /// <summary>Azure DevOps only: the organization URL was not supplied by the sign-in and has not been filled in yet.</summary>
    public bool NeedsOrganization => IsLinkable && Account.State == FoundSignInState.NeedsOrganization && !IsConnected;

    /// <summary>
    /// Every property derived from the connected state is listed here; a new one that reads
    /// IsConnected must be added or the view will not refresh it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsConnected), nameof(CanCheck), nameof(HasNote), nameof(NeedsOrganization),
        nameof(ShowCheckBox), nameof(ShowConnectButton))]
    [NotifyCanExecuteChangedFor(nameof(ConnectCommand))]
    private Guid? connectedAccountId;

    /// <summary>
    /// Not tied to CanCheck, so a row can stay ticked after it stops being checkable; counting and
    /// connecting filter on both.
    /// </summary>
    [ObservableProperty] private bool isChecked;

    // Azure DevOps can name the user but never an organization; a row that would
    // otherwise have nothing to be checked with carries this box instead.
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConnectCommand))]
    [NotifyPropertyChangedFor(nameof(CanCheck))]
    private string organizationUrl = string.Empty;

    /// <summary>
    /// While a connect is in flight the row is neither checkable nor connectable again, which keeps
    /// a double press from saving twice.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCheck))]
    [NotifyCanExecuteChangedFor(nameof(ConnectCommand))]
    private bool isConnecting;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasError))] private string? error;

    /// <summary>Linkable, not connected, not in flight, and — where it matters — an organization to name.</summary>
    public bool CanCheck => IsLinkable && !IsConnected && !IsConnecting
                            && (Account.State == FoundSignInState.Ready || !string.IsNullOrWhiteSpace(OrganizationUrl));

    /// <summary>The "Add account" sheet's checkbox — only while this row could still be connected.</summary>
    public bool ShowCheckBox => IsLinkable && !IsConnected;

    /// <summary>The per-row Connect button: the same action the header's one does for this row alone.</summary>
    public bool ShowConnectButton => _connect is not null && IsLinkable && !IsConnected;

    public bool HasError => Error is not null;

    /// <summary>
    /// Only rows still waiting for an organization react; on a Ready row typing here changes no
    /// tick. Clearing the field unticks it again.
    /// </summary>
    partial void OnOrganizationUrlChanged(string value)
    {
        // Typing an organization URL means the user meant to connect it: the field
        // would otherwise have to be typed into *and* checked.
        if (NeedsOrganization)
            IsChecked = !string.IsNullOrWhiteSpace(value);
    }

    /// <summary>Connect this one row — the same <see cref="IAccountDiscoveryService.ConnectAsync"/> every other entry point goes through.</summary>
    [RelayCommand(CanExecute = nameof(CanConnect))]
    private Task ConnectAsync() => _connect?.Invoke(this) ?? Task.CompletedTask;

    /// <summary>
    /// A row shown without a connect callback never enables the command, even when checkable.
    /// </summary>
    private bool CanConnect() => _connect is not null && CanCheck;

    /// <summary>Whether another discovery result describes the same account being shown here.</summary>
    internal bool IsSame(DiscoveredAccount other)
        => other.Kind == Account.Kind
           && string.Equals(other.BaseUrl, Account.BaseUrl, StringComparison.OrdinalIgnoreCase)
           && string.Equals(other.Login, Account.Login, StringComparison.OrdinalIgnoreCase)
           && Equals(other.Found.Locator, Account.Found.Locator);
}
