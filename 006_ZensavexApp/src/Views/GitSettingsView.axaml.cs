/*
 * Avalonia user control code-behind whose only work is loading its paired markup layout.
 */
using Avalonia.Controls;

namespace Zensavex.App.Views;

public partial class GitSettingsView : UserControl
{
    public GitSettingsView()
    {
        InitializeComponent();
    }
}
