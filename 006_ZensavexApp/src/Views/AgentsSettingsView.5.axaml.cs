/*
 * Builds, in code rather than markup, the detail panel shown for an agent's install check. It
 * holds a title and description, a row of install options, a selectable install command with a
 * copy button, an action row, a warning and a note. Almost every value is bound against the
 * panel's inherited DataContext, so the panel keeps no state of its own. Only Check again reaches
 * past that DataContext, to the one on the enclosing AgentsSettingsView. Parts that need finding
 * later are registered in a NameScope attached to the returned root, and colours are bound to
 * resources through BindResource so they follow resource changes.
 */
namespace Zensavex.App.Views;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Zensavex.App.ViewModels;
using Lucide.Avalonia;

/// <summary>
/// The Agents settings page: the per-agent install/existence check inside the
/// agent popup, with the install options, the install command and the
/// Copy / Install-in-terminal / Check-again / install-guide actions.
/// </summary>
public partial class AgentsSettingsView : UserControl
{
    /// <summary>
    /// Icon kinds are held as constants so each button below picks its glyph from one place;
    /// BuildButtonContent and the copy and guide icons read them.
    /// </summary>
    private const LucideIconKind CopyIconKind = (LucideIconKind)490;
    private const LucideIconKind TerminalIconKind = (LucideIconKind)1460;
    private const LucideIconKind CheckAgainIconKind = (LucideIconKind)1233;
    private const LucideIconKind GuideIconKind = (LucideIconKind)1060;

    /// <summary>
    /// Builds the whole tree top to bottom and returns a padded Border. Every registered name
    /// resolves only through the scope set on that Border.
    /// </summary>
    private Control BuildAgentInstallDetail()
    {
        // Each call makes a new scope, so two panels built by this method never clash on the names
        // registered below.
        var nameScope = new NameScope();
        var panel = new StackPanel();

        var title = new TextBlock();
        title.Bind(TextBlock.TextProperty, new Binding("InstallTitle"));
        title.Classes.Add("inset-title");
        panel.Children.Add(title);

        var description = new TextBlock();
        description.Bind(TextBlock.TextProperty, new Binding("InstallDescription"));
        description.Classes.Add("subrow-desc");
        panel.Children.Add(description);

        // Items are laid out by BuildInstallOptionsPanel and drawn by BuildInstallOption. The
        // template is typed, so it only matches AgentInstallOptionViewModel items.
        var installOptions = new ItemsControl
        {
            Name = "InstallOptions",
            ItemsPanel = new FuncTemplate<Panel?>(BuildInstallOptionsPanel),
            ItemTemplate = new FuncDataTemplate<AgentInstallOptionViewModel>(BuildInstallOption),
        };
        nameScope.Register("InstallOptions", installOptions);
        installOptions.Bind(ItemsControl.ItemsSourceProperty, new Binding("InstallOptions"));
        AutomationProperties.SetName(installOptions, "Install with");

        var optionsGroup = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 8, 0, 0),
            Child = installOptions,
        };
        optionsGroup.Classes.Add("segment-group");
        // The same HasInstallOptions binding also hides the command box and the Install button.
        // With no options, only Check again, the guide link, the warning and the note remain.
        optionsGroup.Bind(Visual.IsVisibleProperty, new Binding("HasInstallOptions"));
        panel.Children.Add(optionsGroup);

        var copyButton = new Button
        {
            Width = 26,
            Height = 22,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
            Content = new LucideIcon { Kind = CopyIconKind, Size = 13 },
        };
        copyButton.Classes.Add("icon-flat");
        // The copy button is docked right and added before the text because a DockPanel's last
        // child fills what is left by default. Adding it after the text would let the command take
        // the whole row.
        DockPanel.SetDock(copyButton, Dock.Right);
        // The click is handled in code by OnCopyInstallCommand instead of through a bound command.
        copyButton.Click += OnCopyInstallCommand;
        ToolTip.SetTip(copyButton, "Copy");
        AutomationProperties.SetName(copyButton, "Copy install command");

        var commandText = new SelectableTextBlock
        {
            Name = "InstallCommandText",
            FontSize = 11.5,
            LineHeight = 18,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        nameScope.Register("InstallCommandText", commandText);
        commandText.Bind(TextBlock.TextProperty, new Binding("InstallCommand"));
        // The mono font is read once here and applied only if the resource exists and is a
        // FontFamily; otherwise the text keeps its inherited font.
        if (this.TryFindResource("MonoFontFamily", out var monoFont) && monoFont is FontFamily fontFamily)
        {
            commandText.FontFamily = fontFamily;
        }
        // Unlike the one-off lookup above, this binding keeps the foreground in step with later
        // changes to the resource.
        BindResource(commandText, TextBlock.ForegroundProperty, "TextSecondaryBrush");

        var commandDock = new DockPanel();
        commandDock.Children.Add(copyButton);
        commandDock.Children.Add(commandText);

        var commandBox = new Border
        {
            Name = "InstallCommandBox",
            Margin = new Thickness(0, 6, 0, 0),
            MinHeight = 30,
            Padding = new Thickness(10, 4, 4, 4),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Child = commandDock,
        };
        nameScope.Register("InstallCommandBox", commandBox);
        BindResource(commandBox, Border.BackgroundProperty, "InnerPanelBrush");
        BindResource(commandBox, Border.BorderBrushProperty, "FieldBorderBrush");
        commandBox.Bind(Visual.IsVisibleProperty, new Binding("HasInstallOptions"));
        panel.Children.Add(commandBox);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 14,
            Margin = new Thickness(0, 10, 0, 0),
        };

        // The Install button's command, tooltip and accessible name all come from the bound view
        // model, so its label can differ per agent.
        var installButton = new Button
        {
            Name = "InstallInTerminalButton",
            Height = 28,
            Padding = new Thickness(12, 0, 12, 0),
            Content = BuildButtonContent(TerminalIconKind, "Install"),
        };
        nameScope.Register("InstallInTerminalButton", installButton);
        installButton.Classes.Add("outline");
        installButton.Bind(Button.CommandProperty, new Binding("InstallInTerminalCommand"));
        installButton.Bind(Visual.IsVisibleProperty, new Binding("HasInstallOptions"));
        installButton.Bind(ToolTip.TipProperty, new Binding("InstallInTerminalTip"));
        installButton.Bind(AutomationProperties.NameProperty, new Binding("InstallInTerminalLabel"));
        actions.Children.Add(installButton);

        var checkAgainButton = new Button
        {
            Height = 28,
            Padding = new Thickness(12, 0, 12, 0),
            Content = BuildButtonContent(CheckAgainIconKind, "Check again"),
        };
        checkAgainButton.Classes.Add("outline");
        // FindAncestor walks up to the nearest AgentsSettingsView and binds to RecheckCommand on
        // that view's DataContext, not on the panel's own. The command stays unset until the panel
        // is attached under such a view.
        checkAgainButton.Bind(Button.CommandProperty, new Binding("DataContext.RecheckCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(AgentsSettingsView),
            },
        });
        actions.Children.Add(checkAgainButton);

        var guideText = new TextBlock
        {
            Text = "Install guide",
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindResource(guideText, TextBlock.ForegroundProperty, "AccentBrush");

        var guideIcon = new LucideIcon
        {
            Kind = GuideIconKind,
            Size = 11,
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindResource(guideIcon, LucideIcon.ForegroundProperty, "AccentBrush");

        var guideContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
        };
        guideContent.Children.Add(guideText);
        guideContent.Children.Add(guideIcon);

        var guideButton = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            Content = guideContent,
        };
        guideButton.Classes.Add("link");
        guideButton.Classes.Add("strong");
        guideButton.Bind(Button.CommandProperty, new Binding("OpenInstallGuideCommand"));
        // The tooltip shows the guide's URL, so the target can be seen before the link is
        // followed.
        guideButton.Bind(ToolTip.TipProperty, new Binding("InstallGuideUrl"));
        AutomationProperties.SetName(guideButton, "Install guide");
        actions.Children.Add(guideButton);

        panel.Children.Add(actions);

        var warning = new TextBlock { Margin = new Thickness(0, 8, 0, 0) };
        warning.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        warning.Classes.Add("agent-status");
        warning.Classes.Add("warning");
        // Visibility and text come from separate properties, ShowInstallWarning and StatusText, so
        // the status text can be set without the warning being shown.
        warning.Bind(Visual.IsVisibleProperty, new Binding("ShowInstallWarning"));
        panel.Children.Add(warning);

        var note = new TextBlock { Margin = new Thickness(0, 10, 0, 0) };
        note.Bind(TextBlock.TextProperty, new Binding("InstallNote"));
        note.Classes.Add("subrow-desc");
        panel.Children.Add(note);

        // The large left padding indents the detail under the agent row it belongs to.
        var root = new Border
        {
            Padding = new Thickness(56, 12, 16, 14),
            Child = panel,
        };
        root.Classes.Add("settings-detail");
        // Attaching the scope here, after all registrations, is what makes the names above
        // resolvable from the root.
        NameScope.SetNameScope(root, nameScope);
        return root;
    }

    /// <summary>
    /// Shared icon-plus-label content for the Install and Check again buttons, with the icon first
    /// and both centred vertically.
    /// </summary>
    private static StackPanel BuildButtonContent(LucideIconKind iconKind, string text)
    {
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };
        content.Children.Add(new LucideIcon
        {
            Kind = iconKind,
            Size = 13,
            VerticalAlignment = VerticalAlignment.Center,
        });
        content.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        });
        return content;
    }

    /// <summary>
    /// GetResourceObservable looks the key up from the target's place in the tree and pushes a new
    /// value whenever the resource changes, for example when the theme's brushes are swapped.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        target.Bind(property, target.GetResourceObservable(key));
    }
}
