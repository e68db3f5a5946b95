using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Zensavex.App.Services;
using Zensavex.App.ViewModels;
using CommunityToolkit.Mvvm.Input;
using Lucide.Avalonia;
using LucideControl = Lucide.Avalonia;

namespace Zensavex.App.Views;

/// <summary>The settings window — a search box, a settings list, and a simple view for whichever one is selected.</summary>
public partial class SettingsWindow : Window
{
    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Unhook the previous view model so a swapped DataContext cannot reveal or update this
        // window.
        if (_viewModel is not null)
        {
            _viewModel.RevealRequested -= Reveal;
            _viewModel.PropertyChanged -= OnViewModelChanged;
        }

        _viewModel = DataContext as SettingsViewModel;
        if (_viewModel is null) return;

        _viewModel.RequestClose = () =>
        {
            _acceptedClose = true;
            Close();
        };
        _viewModel.LoadsSearchValues = true;
        _viewModel.RevealRequested += Reveal;
        _viewModel.PropertyChanged += OnViewModelChanged;
        // The Telegram page follows its connection (a group's /start, a user waiting) while Settings is open.
        _viewModel.Automation.Telegram.StartLiveUpdates(refresh => Dispatcher.UIThread.Post(async () => await refresh()));
    }

    private void OnClosing(object? sender, WindowClosingEventArgs args)
    {
        // Only a user-initiated close is intercepted, and only once; a close the view model
        // accepted, or one from the app or OS, goes through untouched.
        if (_acceptedClose || args.CloseReason != WindowCloseReason.WindowClosing || _viewModel is null) return;

        // Cancel first, then let the view model decide asynchronously; if it agrees, RequestClose
        // sets the flag so the repeated Close passes.
        args.Cancel = true;
        Dispatcher.UIThread.Post(async () => await _viewModel.TryCloseAsync());
    }

    // Written from the handlers above, which subscribe and unsubscribe them.
    private void OnActivated(object? sender, EventArgs e)
    {
        // Coming back to Settings re-checks the agents (the view model throttles the rounds).
        _ = _viewModel?.Agents.RecheckOnActivatedAsync();
    }

    private void OnViewModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A failed save names its setting; bring it into view once its pane shows.
        if (e.PropertyName == nameof(SettingsViewModel.FailedSetting) && _viewModel?.FailedSetting is { } failed)
            Reveal(failed.Anchor);
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Detach everything on close so the view model holds no reference back to a dead window.
        Activated -= OnActivated;
        if (_viewModel is null) return;
        _viewModel.RevealRequested -= Reveal;
        _viewModel.PropertyChanged -= OnViewModelChanged;
        _viewModel.Agents.Dismiss();
        // Closing Settings is when the account's live counters stop being watched.
        _viewModel.Account.StopLiveUpdates();
        _viewModel.Automation.Telegram.StopLiveUpdates();
    }
}
