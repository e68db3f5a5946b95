using Avalonia.Controls;

namespace Zensavex.App.Views;

// Written for OnboardingZensavexAccountView.axaml: the setup's Zensavex account step had no view.

/// <summary>The Zensavex account step of the setup dialog.</summary>
public partial class OnboardingZensavexAccountView : UserControl
{
    public OnboardingZensavexAccountView()
    {
        InitializeComponent();
    }
}
