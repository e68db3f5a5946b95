using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Zensavex.App.Views
{
    public partial class WorkspacePreferencesSettingsView : UserControl
    {
        public WorkspacePreferencesSettingsView()
        {
            // Loads the markup; its compiled bindings expect a WorkspacePreferencesSettingsViewModel DataContext.
            InitializeComponent();
        }
    }
}
