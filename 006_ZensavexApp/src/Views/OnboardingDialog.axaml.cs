using Avalonia.Controls;
using Zensavex.App.ViewModels.Onboarding;

namespace Zensavex.App.Views;

/// <summary>
/// Dialog host for the new-user onboarding flow. Carries no setup controls
/// of its own — the Agents/Code host/Zensavex account/Project step screens are
/// shown inside a single persistent body surface, chosen by data template
/// from the viewmodel's current screen.
/// </summary>
public partial class OnboardingDialog : Window
{
    private OnboardingDialogViewModel? _vm;

    public OnboardingDialog()
    {
        InitializeComponent();
        // Both handlers do nothing until a viewmodel of the expected type arrives as DataContext.
        Opened += (_, _) => _vm?.OpenedAsync();
        Closed += (_, _) => _vm?.NotifyClosed();
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detach the close callback from the previous viewmodel, so a stale viewmodel can no
        // longer close this window.
        if (_vm is not null)
            _vm.RequestClose = null;
        _vm = DataContext as OnboardingDialogViewModel;
        if (_vm is not null)
            _vm.RequestClose = _ => Close();
    }
}
