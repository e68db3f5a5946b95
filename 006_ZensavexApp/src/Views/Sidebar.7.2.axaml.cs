/*
 * Builds in code the controls for one folder session row and for a spaced panel. Build_10 returns
 * a new button on each call. Its bindings read the row's own data context (IsSelected, Title,
 * HasState, StateLabel, HasBadge, BadgeText, AccessibleName). Its commands are read from the
 * DataContext of the nearest Sidebar ancestor, so every row uses that one set of commands. A
 * context flyout repeats the open command and adds a discard command. Build_11 returns an empty
 * StackPanel with a spacing of 4.
 */
using System;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace Zensavex.App.Views;

public partial class Sidebar : UserControl
{
    private partial class XamlClosure_46
    {
        public static object Build_10(IServiceProvider param)
        {
            var button = new Button();
            button.Classes.Add("workspace-item");
            button.Classes.Add("folder-session-item");
            // The "selected" style class is added or removed as IsSelected changes, so styles can
            // mark the current row.
            button.BindClass("selected", new Binding("IsSelected"), null);
            // The command is read from the DataContext of the enclosing Sidebar, not from the
            // row's own context.
            button.Bind(Button.CommandProperty, new Binding("DataContext.OpenFolderSessionCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Sidebar) }
            });
            // An empty binding passes the row's data item itself, which tells the shared command
            // which session to act on.
            button.Bind(Button.CommandParameterProperty, new Binding());
            button.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));

            var flyout = new MenuFlyout();

            var openItem = new MenuItem { Header = "Open session" };
            openItem.Bind(MenuItem.CommandProperty, new Binding("DataContext.OpenFolderSessionCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Sidebar) }
            });
            openItem.Bind(MenuItem.CommandParameterProperty, new Binding());
            flyout.Items.Add(openItem);

            var discardItem = new MenuItem { Header = "Discard session…" };
            discardItem.Bind(MenuItem.CommandProperty, new Binding("DataContext.DiscardFolderSessionCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Sidebar) }
            });
            // The row item is passed the same way as for the open item, so discard acts on this
            // row's session.
            discardItem.Bind(MenuItem.CommandParameterProperty, new Binding());
            flyout.Items.Add(discardItem);

            button.ContextFlyout = flyout;

            // The mark and the indicators take only the width they need, and the title takes the
            // rest. A long title is then cut with an ellipsis rather than pushing the indicators
            // out.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                VerticalAlignment = VerticalAlignment.Center
            };
            button.Content = grid;

            var mark = new ContentControl
            {
                Margin = new Avalonia.Thickness(0, 1, 8, 1),
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            };
            Grid.SetColumn(mark, 0);
            mark.Bind(ContentControl.ContentProperty, new Binding());
            // If the resource is not an IDataTemplate, the cast yields null and no template is set
            // here.
            mark.ContentTemplate = new StaticResourceExtension("WorkspaceRowMark").ProvideValue(param) as IDataTemplate;
            grid.Children.Add(mark);

            var title = new TextBlock
            {
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                IsHitTestVisible = false
            };
            Grid.SetColumn(title, 1);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            grid.Children.Add(title);

            var indicators = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 2,
                IsHitTestVisible = false
            };
            Grid.SetColumn(indicators, 2);
            grid.Children.Add(indicators);

            // The chip and the badge are each shown only while their flag (HasState or HasBadge)
            // is true.
            var stateChip = new Border();
            stateChip.Classes.Add("state-chip");
            stateChip.Bind(Avalonia.Visual.IsVisibleProperty, new Binding("HasState"));
            var stateText = new TextBlock();
            stateText.Bind(TextBlock.TextProperty, new Binding("StateLabel"));
            stateChip.Child = stateText;
            indicators.Children.Add(stateChip);

            var badge = new Border();
            badge.Classes.Add("mono-badge");
            badge.Bind(Avalonia.Visual.IsVisibleProperty, new Binding("HasBadge"));
            var badgeText = new TextBlock();
            badgeText.Bind(TextBlock.TextProperty, new Binding("BadgeText"));
            badge.Child = badgeText;
            indicators.Children.Add(badge);

            return button;
        }

        public static object Build_11(IServiceProvider param)
        {
            var panel = new StackPanel();
            // Template priority is below a local value, so a spacing set directly on the panel
            // replaces this 4.
            panel.SetValue(StackPanel.SpacingProperty, 4.0, BindingPriority.Template);
            return panel;
        }
    }
}
