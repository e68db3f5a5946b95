/*
 * Avalonia user control whose constructor builds its layout from the paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Zensavex.App.Views;

public partial class ClaudeCodePluginSettingsView : UserControl
{
    public ClaudeCodePluginSettingsView()
    {
        InitializeComponent();
    }
}
