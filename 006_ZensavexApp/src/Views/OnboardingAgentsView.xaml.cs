using Avalonia.Controls;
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
}
