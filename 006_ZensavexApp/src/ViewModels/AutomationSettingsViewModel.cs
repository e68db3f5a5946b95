/*
 * Coordinates the automation settings page by wrapping a Telegram child view model and an account
 * child view model, re-raising their property changes as button state, and tracking which
 * connection panel is expanded. Becoming visible starts the loads and resumes Telegram live
 * updates. Becoming hidden collapses any panel and suspends them. LoadAsync waits on the shared,
 * cached Telegram load task and on the account load, then copies the first error it finds into the
 * inherited ErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zensavex.Application.Services.Automation.Telegram;
using Zensavex.Application.Services.ZensavexServer;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Drives the Automation settings page. Each connection is driven by its own
/// child view model.
/// </summary>
public sealed partial class AutomationSettingsViewModel : ViewModelBase
{
    /// <summary>
    /// These keys are compared ordinally with ExpandedConnection, which holds one key, so at most
    /// one panel is expanded at a time.
    /// </summary>
    public const string TelegramKey = "telegram";
    public const string ZensavexServerKey = "zensavex-server";

    private readonly IServiceScopeFactory _scopeFactory;
    private SettingsCommitCoordinator? _commits;
    /// <summary>
    /// This load task is shared by StartLoads and LoadAsync, so showing the page again does not
    /// restart a load that succeeded. It is dropped only when a finished load left an error.
    /// </summary>
    private Task? _telegramLoad;
    /// <summary>
    /// Holds the cached IsRegistered results, where null means not yet checked. Each check creates
    /// a service scope.
    /// </summary>
    private bool? _hasTelegram;
    private bool? _hasZensavexServer;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowTelegram), nameof(ShowZensavexServer), nameof(HasPendingTextChanges))]
    private bool isVisible;

    /// <summary>
    /// Every label, pill, outline and chevron property depends on this key, so each of them is
    /// notified when it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsTelegramExpanded),
        nameof(IsZensavexServerExpanded),
        nameof(TelegramButtonLabel),
        nameof(TelegramButtonIsPill),
        nameof(TelegramButtonIsOutline),
        nameof(ShowTelegramChevronDown),
        nameof(ZensavexServerButtonLabel),
        nameof(ZensavexServerButtonIsPill),
        nameof(ZensavexServerButtonIsOutline),
        nameof(ShowZensavexServerChevronDown))]
    private string? expandedConnection;

    public AutomationSettingsViewModel(
        IServiceScopeFactory scopeFactory,
        ZensavexAccountSettingsViewModel? account = null)
    {
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
        Telegram = new TelegramSettingsViewModel(scopeFactory);
        Telegram.PropertyChanged += OnTelegramChanged;
        // An injected account view model is reused. Only a missing one is built here.
        Account = account ?? new ZensavexAccountSettingsViewModel(scopeFactory);
        Account.PropertyChanged += OnAccountChanged;

        // Live updates only run while this page is shown.
        Telegram.SuspendLiveUpdates();
    }

    public TelegramSettingsViewModel Telegram { get; }

    public ZensavexAccountSettingsViewModel Account { get; }

    public Action<SettingsLinkTarget>? Navigate { get; set; }

    /// <summary>
    /// The coordinator is also handed to the Telegram child so its saves go through it. The account
    /// child does not receive it.
    /// </summary>
    public SettingsCommitCoordinator? Commits
    {
        get => _commits;
        set
        {
            _commits = value;
            Telegram.Commits = value;
        }
    }

    public IReadOnlyList<SettingsSaveState> TelegramSaveStates => Telegram.SaveStates;

    public IReadOnlyList<SettingsSaveState> ZensavexServerSaveStates => [Account.KeyActionState];

    public bool HasTelegram => _hasTelegram ??= IsRegistered<ITelegramConnectionService>();

    public bool HasZensavexServer => _hasZensavexServer ??= IsRegistered<IZensavexServerAccountService>();

    public bool HasAnyConnection => HasTelegram || HasZensavexServer;

    /// <summary>
    /// This depends on Telegram.IsAvailable, not on HasTelegram.
    /// </summary>
    public bool ShowTelegram => IsVisible && Telegram.IsAvailable;

    public bool ShowZensavexServer => IsVisible && HasZensavexServer;

    public bool IsTelegramExpanded => ExpandedConnection == TelegramKey;

    public bool IsZensavexServerExpanded => ExpandedConnection == ZensavexServerKey;

    /// <summary>
    /// When expanded, trailing ellipsis characters are trimmed. For example, "Connect…" shows as
    /// "Connect".
    /// </summary>
    public string TelegramButtonLabel =>
        IsTelegramExpanded ? Telegram.ActionLabel.TrimEnd('…') : Telegram.ActionLabel;

    public bool TelegramButtonIsPill => IsTelegramExpanded || Telegram.IsConnected;

    public bool TelegramButtonIsOutline => !TelegramButtonIsPill;

    /// <summary>
    /// The chevron appears only on a collapsed pill, which means a connected Telegram whose panel
    /// is closed.
    /// </summary>
    public bool ShowTelegramChevronDown => TelegramButtonIsPill && !IsTelegramExpanded;

    public string TelegramButtonName =>
        Telegram.IsConnected ? "Manage Telegram" : "Connect Telegram";

    public string ZensavexServerButtonLabel =>
        IsZensavexServerExpanded
            ? Account.WebhooksButtonLabel.TrimEnd('…')
            : Account.WebhooksButtonLabel;

    public bool ZensavexServerButtonIsPill => IsZensavexServerExpanded || Account.CanManageWebhooks;

    public bool ZensavexServerButtonIsOutline => !ZensavexServerButtonIsPill;

    public bool ShowZensavexServerChevronDown => ZensavexServerButtonIsPill && !IsZensavexServerExpanded;

    public string ZensavexServerButtonName => Account.WebhooksButtonName;

    /// <summary>
    /// Pending edits count only while the Telegram section is shown.
    /// </summary>
    public bool HasPendingTextChanges => ShowTelegram && Telegram.HasPendingTextChanges;

    public void DiscardTextChanges() => Telegram.DiscardTextChanges();

    /// <summary>
    /// Does nothing while hidden. The return value of StartLoads is not used here.
    /// </summary>
    public async Task LoadAsync()
    {
        if (!IsVisible)
        {
            return;
        }

        StartLoads();
        if (_telegramLoad is { } telegramLoad)
        {
            await telegramLoad;
        }

        if (HasZensavexServer)
        {
            // StartLoads started this call without awaiting it. It is called again here and
            // awaited.
            await Account.EnsureLoadedAsync();
        }

        // A Telegram error takes precedence over an account error.
        ErrorMessage = Telegram.ErrorMessage ?? (HasZensavexServer ? Account.ErrorMessage : null);
    }

    /// <summary>
    /// Pressing the expanded key collapses its panel, and any other key switches to that panel.
    /// With "telegram" expanded, "telegram" gives null and "zensavex-server" switches panels. A
    /// null key always collapses.
    /// </summary>
    [RelayCommand]
    private void ToggleConnection(string? key) =>
        ExpandedConnection = key is not null && string.Equals(ExpandedConnection, key, StringComparison.Ordinal)
            ? null
            : key;

    /// <summary>
    /// An open panel still collapses even after webhooks become unmanageable. Otherwise an
    /// unmanageable state navigates to the account page instead of expanding.
    /// </summary>
    [RelayCommand]
    private void PressZensavexWebhooks()
    {
        if (Account.CanManageWebhooks || IsZensavexServerExpanded)
        {
            ToggleConnection(ZensavexServerKey);
        }
        else
        {
            OpenZensavexAccount();
        }
    }

    [RelayCommand]
    private void OpenZensavexAccount() => Navigate?.Invoke(SettingsLinkTarget.ZensavexAccount);

    /// <summary>
    /// Returns true when a Telegram load is in flight or newly started. On the first call there is
    /// no task yet, so it starts one and returns true. After a successful load it returns false.
    /// After a failed load the task is reset, so it retries and returns true.
    /// </summary>
    private bool StartLoads()
    {
        if (_telegramLoad is { IsCompleted: true } && Telegram.ErrorMessage is not null)
        {
            _telegramLoad = null;
        }

        var connectionRefreshRequired = _telegramLoad is not { IsCompleted: true };
        _telegramLoad ??= Telegram.LoadAsync();
        if (HasZensavexServer)
        {
            // This account load runs without being awaited.
            _ = Account.EnsureLoadedAsync();
        }

        return connectionRefreshRequired;
    }

    /// <summary>
    /// Prefers IServiceProviderIsService. Without it, the check resolves T inside a scope that is
    /// disposed on return.
    /// </summary>
    private bool IsRegistered<T>()
    {
        using var scope = _scopeFactory.CreateScope();
        return scope.ServiceProvider.GetService<IServiceProviderIsService>() is { } isService
            ? isService.IsService(typeof(T))
            : scope.ServiceProvider.GetService<T>() is not null;
    }

    /// <summary>
    /// Maps child property names to the derived properties that read them.
    /// </summary>
    private void OnTelegramChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(Telegram.IsAvailable):
                OnPropertyChanged(nameof(ShowTelegram));
                OnPropertyChanged(nameof(HasPendingTextChanges));
                break;
            case nameof(Telegram.ActionLabel):
            case nameof(Telegram.IsConnected):
                OnPropertyChanged(nameof(TelegramButtonLabel));
                OnPropertyChanged(nameof(TelegramButtonIsPill));
                OnPropertyChanged(nameof(TelegramButtonIsOutline));
                OnPropertyChanged(nameof(ShowTelegramChevronDown));
                OnPropertyChanged(nameof(TelegramButtonName));
                break;
            case nameof(Telegram.HasPendingTextChanges):
                OnPropertyChanged(nameof(HasPendingTextChanges));
                break;
        }
    }

    /// <summary>
    /// A change to any of these three account properties refreshes all five derived server button
    /// properties.
    /// </summary>
    private void OnAccountChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(Account.WebhooksButtonLabel):
            case nameof(Account.CanManageWebhooks):
            case nameof(Account.WebhooksButtonName):
                OnPropertyChanged(nameof(ZensavexServerButtonLabel));
                OnPropertyChanged(nameof(ZensavexServerButtonIsPill));
                OnPropertyChanged(nameof(ZensavexServerButtonIsOutline));
                OnPropertyChanged(nameof(ShowZensavexServerChevronDown));
                OnPropertyChanged(nameof(ZensavexServerButtonName));
                break;
        }
    }

    partial void OnIsVisibleChanged(bool value)
    {
        if (value)
        {
            var refreshedConnections = StartLoads();
            // catchUp is true only when StartLoads started no refresh, meaning an earlier load had
            // already completed successfully.
            Telegram.ResumeLiveUpdates(catchUp: !refreshedConnections);
        }
        else
        {
            // Hiding the page collapses any open panel, so it reopens with all panels closed.
            ExpandedConnection = null;
            Telegram.SuspendLiveUpdates();
        }
    }
}
