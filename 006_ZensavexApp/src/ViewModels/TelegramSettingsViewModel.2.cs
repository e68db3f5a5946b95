using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using Zensavex.App.Localization;
using Zensavex.Domain.Models;
using Zensavex.Domain.Services;
using Zensavex.Application.Requests;

using Zensavex.App.ViewModels;

namespace Zensavex.App.ViewModels;

public partial class TelegramSettingsViewModel : ObservableObject
{
    [ObservableProperty]
    private string _pollerLine = ZensavexMessages.Translate(ZensavexMessages.Keys.TelegramPollerStarting);

    /// <summary>
    /// Toggles only the red warning border; PollerLine supplies its text.
    /// </summary>
    [ObservableProperty]
    private bool _isPollerProblem;

    [ObservableProperty]
    private string _botToken = string.Empty;

    /// <summary>Draft holder for the bot token field.</summary>
    public SettingsDraftGroup<string> TokenDraft { get; }

    /// <summary>True when no chat is paired yet — drives the BotFather guidance visibility.</summary>
    public bool IsDisconnected => _snapshot is null;

    /// <summary>True when a chat is paired.</summary>
    public bool ShowGroupSteps => !IsDisconnected;

    /// <summary>Setup steps listed in the group-steps panel.</summary>
    public IReadOnlyList<TelegramSetupStep> SetupSteps { get; } = BuildSetupSteps();

    [RelayCommand]
    private Task OpenBotFatherAsync() => client.OpenBotFatherAsync(session: false);

    /// <summary>
    /// Both flags are computed from _snapshot and raise no change on their own, so each must be
    /// notified here or the bound panels keep their old visibility. A null snapshot shows the setup
    /// hints and hides the group steps.
    /// </summary>
    public void RefreshProbeLine(TelegramSnapshot? snapshot)
    {
        _snapshot = snapshot;
        OnPropertyChanged(nameof(IsDisconnected));
        OnPropertyChanged(nameof(ShowGroupSteps));
    }
}
