using Avalonia.Controls;

namespace Zensavex.App.Views
{
    public partial class AdvancedSettingsView : UserControl
    {
        public AdvancedSettingsView()
        {
            // Loads the paired markup, whose compiled bindings expect an ExperimentalSettingsViewModel data
            // context.
            this.InitializeComponent();
        }
    }
}
