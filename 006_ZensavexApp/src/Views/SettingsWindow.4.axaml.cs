using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Zensavex.App.ViewModels;
using System;
using System.Linq;

namespace Zensavex.App.Views;

public partial class SettingsWindow : Window
{
    private bool _acceptedClose;
    private SettingsViewModel? _viewModel;

    public SettingsWindow()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Unhook the previous view model so a swapped DataContext does not keep revealing into
            // this window.
            if (_viewModel is not null) _viewModel.RevealRequested -= Reveal;
            _viewModel = DataContext as SettingsViewModel;
            if (_viewModel is null) return;
            _viewModel.RequestClose = () =>
            {
                _acceptedClose = true;
                Close();
            };
            _viewModel.RevealRequested += Reveal;
        };
        Closing += (_, args) =>
        {
            // Only user-initiated closes are intercepted; closes from the owner, app shutdown or
            // an accepted request proceed at once.
            if (_acceptedClose || args.CloseReason != WindowCloseReason.WindowClosing ||
                _viewModel is null) return;
            args.Cancel = true;
            // Cancel this close and let the view model decide; its RequestClose sets
            // _acceptedClose before calling Close, so the second Closing pass goes through.
            Dispatcher.UIThread.Post(async () => await _viewModel.TryCloseAsync());
        };
        Closed += (_, _) =>
        {
            if (_viewModel is not null) _viewModel.RevealRequested -= Reveal;
        };
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        _viewModel?.EnsureSelectedPaneLoadedAsync();
    }

    private void Reveal(string name)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Named controls inside data templates may not be logical descendants, so the visual
            // tree is searched as a fallback.
            var target = this.GetLogicalDescendants().OfType<Control>()
                             .FirstOrDefault(c => c.Name == name)
                         ?? this.GetVisualDescendants().OfType<Control>().FirstOrDefault(c => c.Name == name);
            if (target is null) return;
            if (target is Expander expander) expander.IsExpanded = true;
            foreach (var parent in target.GetLogicalAncestors().OfType<Expander>())
                parent.IsExpanded = true;
            foreach (var parent in target.GetVisualAncestors().OfType<Expander>())
                parent.IsExpanded = true;
            // Expanding only takes effect after layout, so scrolling and focus wait for a second
            // Loaded pass.
            Dispatcher.UIThread.Post(() =>
            {
                UpdateLayout();
                target.BringIntoView();
                // A non-focusable target hands focus to its first visible, enabled focusable
                // descendant.
                var focusable = target.Focusable ? target :
                    target.GetVisualDescendants().OfType<Control>()
                          .FirstOrDefault(c => c.Focusable && c.IsEffectivelyVisible && c.IsEffectivelyEnabled);
                focusable?.Focus();
            }, DispatcherPriority.Loaded);
        }, DispatcherPriority.Loaded);
    }
}
