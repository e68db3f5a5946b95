/*
 * Avalonia user control whose layout comes from its paired markup.
 */
using Avalonia.Controls;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

public partial class AutomationView : UserControl
{
    public AutomationView()
    {
        // Loads the controls declared in the markup.
        InitializeComponent();
    }
}
