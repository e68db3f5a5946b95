/*
 * Code-behind for an Avalonia user control; its constructor loads the paired XAML layout.
 */
using Avalonia.Controls;

namespace Zensavex.App.Views
{
    public partial class ClaudeCodePluginSettingsView : UserControl
    {
        public ClaudeCodePluginSettingsView()
        {
            this.InitializeComponent();
        }
    }
}
