namespace Zensavex.App.Views;

using Avalonia.Controls;
using Avalonia.Controls.Templates;

/// <summary>
/// The onboarding "getting started" checklist.
/// </summary>
public partial class GettingStartedChecklistView : UserControl
{
    /// <summary>
    /// Shared by every instance; each template call builds a new StackPanel, so no panel is shared.
    /// </summary>
    private static readonly FuncTemplate<Panel?> StepsPanelTemplate =
        new(() => new StackPanel { Spacing = 8 });
}
