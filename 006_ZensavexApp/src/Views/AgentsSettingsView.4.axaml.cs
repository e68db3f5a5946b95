using Zensavex.App.Services;

namespace Zensavex.App.Views;

using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using AvaloniaEdit;
using AvaloniaEdit.TextMate;
using global::Zensavex.App.Model;
using global::Zensavex.App.Model.Extensions;
using global::Zensavex.App.Model.Themes;
using global::Zensavex.App.ViewModels;
using global::Zensavex.App.ViewModels.Messages;
using global::Zensavex.App.Views;
using TextMateSharp.Grammars;

/// <summary>
/// The agents list view.
/// </summary>
public partial class AgentsSettingsView : UserControl
{
    /// <summary>
    /// Default constructor for Avalonia.
    /// </summary>
    public AgentsSettingsView()
        : this(null!)
    {
    }


    /// <summary>
    /// Initializes a new instance of the <see cref="AgentsSettingsView"/> class.
    /// </summary>
    /// <param name="themeManager">The theme manager.</param>
    public AgentsSettingsView(IThemeManager themeManager)
    {
        // Loads the XAML before the theme manager is assigned, so nothing run during loading can
        // rely on ThemeManager yet.
        InitializeComponent();

        ThemeManager = themeManager;
    }

    /// <summary>
    /// Holds null when the view is built through the parameterless constructor, since that passes
    /// null! here. Code that reads it must allow for that case.
    /// </summary>
    private IThemeManager ThemeManager { get; }

    /// <summary>
    /// Creates the template that renders one agent row.
    /// </summary>
    private static FuncDataTemplate<AgentRowViewModel> CreateAgentRowTemplate() =>
        new((_, _) => BuildAgentRow());
}
