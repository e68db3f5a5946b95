using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Zensavex.App.ViewModels.Onboarding;

namespace Zensavex.App.Views;

/// <summary>
/// Agents step body: one row per agent, with its status, its actions and a Do it yourself setup.
/// </summary>
public partial class OnboardingAgentsView : UserControl
{
    public OnboardingAgentsView()
    {
        // Loads the row template from the XAML; no controls or bindings exist until this call
        // returns.
        InitializeComponent();
    }

    // The screen's copy reaches the window's clipboard, which only the view can find.
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is OnboardingAgentsViewModel vm)
            vm.CopyText = text => TopLevel.GetTopLevel(this)?.Clipboard?.SetTextAsync(text) ?? Task.CompletedTask;
    }
}
