using Avalonia.Controls;
using Zensavex.App.ViewModels;

namespace Zensavex.App.Views;

/// <summary>
/// Code-behind for the Integrations settings panel.
/// </summary>
public partial class IntegrationsSettingsView : UserControl
{
}
