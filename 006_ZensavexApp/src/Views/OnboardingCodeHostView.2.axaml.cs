/*
 * Avalonia user control code-behind whose constructor only loads the markup-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Zensavex.App.ViewModels.Misc;

namespace Zensavex.App.Views;

public partial class OnboardingCodeHostView : UserControl
{
    public OnboardingCodeHostView()
    {
        // Builds the controls from markup, so it must run before any named control is used.
        InitializeComponent();
    }
}
