/*
 * Avalonia user control whose code-behind only loads its XAML layout when constructed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Zensavex.App.Services;
using Zensavex.App.ViewModels;
using Avalonia.Threading;

namespace Zensavex.App.Views;

public partial class OnboardingCodeHostView : UserControl
{
    public OnboardingCodeHostView()
    {
        // Builds the controls declared in markup, so they exist only after this call.
        InitializeComponent();
    }
}
