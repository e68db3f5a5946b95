/*
 * Avalonia user control whose constructor builds its content from the paired XAML markup.
 */
using Avalonia.Controls;

namespace Zensavex.App.Views;

public partial class TaskAutomationSettingsView : UserControl
{
    public TaskAutomationSettingsView()
    {
        InitializeComponent();
    }
}
