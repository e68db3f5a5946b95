using Avalonia.Controls;

namespace Zensavex.App.Views;

/// <summary>
/// Repositories dashboard view showing all repositories.
/// </summary>
public partial class RepositoriesDashboardView : UserControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="RepositoriesDashboardView"/> class.
    /// </summary>
    public RepositoriesDashboardView()
    {
        // Loads the AXAML-defined control tree; named elements are unavailable until this call
        // completes.
        InitializeComponent();
    }
}
