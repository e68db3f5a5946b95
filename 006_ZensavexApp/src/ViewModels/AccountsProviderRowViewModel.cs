using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensavex.Domain.Enums;

namespace Zensavex.App.ViewModels;

/// <summary>One provider section of the account management screen: every connected account
/// grouped together with an "Add another" choice, or a single connect panel when there are no
/// accounts.</summary>
public partial class AccountsProviderRowViewModel : ObservableObject
{
    /// <summary>
    /// Receives Key when the bar's button is pressed.
    /// </summary>
    private readonly Action<string> _toggle;

    internal AccountsProviderRowViewModel(ProviderKind kind, string key, string blurb, Action<string> toggle)
    {
        Kind = kind;
        Key = key;
        Blurb = blurb;
        _toggle = toggle;
        // Any add, remove or reset of the list re-raises every derived property, since none of
        // them is stored.
        Accounts.CollectionChanged += (_, _) => Refresh();
    }

    public ProviderKind Kind { get; }
    public string Key { get; }
    public string Name => AccountProblemLines.ProviderName(Kind);
    public string Blurb { get; }

    public ObservableCollection<AccountSettingsRowViewModel> Accounts { get; } = [];

    /// <summary>True once there's at least one account; the bar then lists them under the provider.</summary>
    public bool IsConnected => Accounts.Count > 0;

    /// <summary>The bar text: the account names when connected, otherwise where the provider lives.</summary>
    public string Subtitle => IsConnected
        ? string.Join(", ", Accounts.Select(a => a.DisplayName))
        : Blurb;

    /// <summary>The trouble with the accounts on this provider. Null when there's nothing to fix.
    /// Two accounts can need different fixes, so the phrase sums them.</summary>
    public string? AttentionPhrase
    {
        get
        {
            int refused = Accounts.Count(a => a.IsTokenRefused);
            // A refused token outranks missing access, so each account is counted once: an account
            // with both flags only adds to "refused".
            int noAccess = Accounts.Count(a => !a.IsTokenRefused && a.HasNoAccess);
            var parts = new List<string>();
            if (refused > 0) parts.Add($"{refused} {(refused == 1 ? "needs" : "need")} a new token");
            if (noAccess > 0) parts.Add($"{noAccess} {(noAccess == 1 ? "needs" : "need")} more access");
            // Example: one refused and two without access gives "1 needs a new token · 2 need more
            // access".
            return parts.Count == 0 ? null : string.Join(" · ", parts);
        }
    }

    public bool HasAttentionPhrase => AttentionPhrase is not null;

    /// <summary>The middot that joins the attention phrase to the account list, so the sentence
    /// (and so its screen-reader announcement) doesn't run together.</summary>
    public string AttentionSeparator => HasAttentionPhrase ? " · " : string.Empty;

    /// <summary>The button's label: "Connect" to start the first account, "Manage" once there are any.</summary>
    public string ButtonLabel => IsConnected ? "Manage" : "Connect";
    /// <summary>
    /// An unconnected, collapsed bar gets the outline button; any expanded or connected bar gets
    /// the pill.
    /// </summary>
    public bool ButtonIsOutline => !IsConnected && !IsExpanded;
    public bool ButtonIsPill => ButtonIsOutline == false;

    /// <summary>True on a connected bar that is collapsed.</summary>
    public bool ShowChevronDown => IsConnected && !IsExpanded;

    /// <summary>The toggle button's accessibility name: "Connect Gitea" to start the first account, "Manage GitHub accounts" once there are any.</summary>
    public string ButtonName => IsConnected ? $"Manage {Name} accounts" : $"Connect {Name}";

    /// <summary>True on an expanded bar with accounts: the rows, with an "add another" choice under them.</summary>
    public bool ShowAccounts => IsExpanded && IsConnected;

    /// <summary>True while this provider's connect panel should show: always when it has no accounts, and after "Add another" on an expanded, connected one.</summary>
    public bool ShowConnectForm => IsExpanded && (!IsConnected || IsAddingAnother);

    /// <summary>True on an expanded, connected bar that isn't already adding another account.</summary>
    public bool ShowAddAnother => IsExpanded && IsConnected && !IsAddingAnother;

    public string AddAnotherLabel => $"Add another {Name} account";
    public string ConnectLabel => $"Connect {Name}";

    /// <summary>
    /// The generated setter raises change only for fields that read IsExpanded; add to this list
    /// when a new one does.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ButtonIsOutline))]
    [NotifyPropertyChangedFor(nameof(ButtonIsPill))]
    [NotifyPropertyChangedFor(nameof(ShowChevronDown))]
    [NotifyPropertyChangedFor(nameof(ShowAccounts))]
    [NotifyPropertyChangedFor(nameof(ShowConnectForm))]
    [NotifyPropertyChangedFor(nameof(ShowAddAnother))]
    public partial bool IsExpanded { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowConnectForm))]
    [NotifyPropertyChangedFor(nameof(ShowAddAnother))]
    public partial bool IsAddingAnother { get; set; }

    /// <summary>
    /// Expansion is decided by the owner through the key, which lets it collapse other providers
    /// when one opens.
    /// </summary>
    [RelayCommand]
    private void Toggle() => _toggle(Key);

    /// <summary>Opens the connect panel to add another account for this provider.</summary>
    [RelayCommand]
    private void AddAnother() => IsAddingAnother = true;

    /// <summary>Re-derives every computed field after the account list changes.</summary>
    internal void Refresh()
    {
        // With no accounts left, the connect panel already shows on its own, so a leftover "adding
        // another" state is dropped before the notifications go out.
        if (!IsConnected) IsAddingAnother = false;
        // IsConnected and the fields built on it have no setters, so bindings only learn of a
        // change through these explicit notifications; a new derived field must be added here too.
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(AttentionPhrase));
        OnPropertyChanged(nameof(HasAttentionPhrase));
        OnPropertyChanged(nameof(AttentionSeparator));
        OnPropertyChanged(nameof(ButtonLabel));
        OnPropertyChanged(nameof(ButtonIsOutline));
        OnPropertyChanged(nameof(ButtonIsPill));
        OnPropertyChanged(nameof(ShowChevronDown));
        OnPropertyChanged(nameof(ButtonName));
        OnPropertyChanged(nameof(ShowAccounts));
        OnPropertyChanged(nameof(ShowConnectForm));
        OnPropertyChanged(nameof(ShowAddAnother));
    }
}
