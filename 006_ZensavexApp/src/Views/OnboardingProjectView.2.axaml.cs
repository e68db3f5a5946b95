using Avalonia.Controls;
using Zensavex.App.Presentation;
using Zensavex.App.ViewModels;
using Zensavex.Domain;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

/// <summary>
/// One project listed during onboarding import: a tile with a header row (name, path,
/// source badges, last use), a status footer and a nested-add choice. State stays
/// declarative through <see cref="ProjectReportRow"/> properties and bindings.
/// </summary>
public partial class OnboardingProjectView : UserControl
{
    public OnboardingProjectView()
    {
        // Loads the markup, whose compiled bindings expect a ProjectReportRow as DataContext; any
        // other type leaves the tile without data.
        InitializeComponent();
    }
}
