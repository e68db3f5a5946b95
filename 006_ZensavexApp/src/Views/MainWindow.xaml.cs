/*
 * Builds one repository row in code as a chrome-styled, full-width button bound to the row's data:
 * an icon, the name, an italic status, a dimmed path and an optional remote marker. Clicks and
 * context requests go to handlers on the hosting MainWindow, which is found through the XAML root
 * object provider. The context menu's commands bind through the nearest Window's DataContext, and
 * each command receives the row item as its parameter.
 */
using System;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

public partial class MainWindow : Window
{
    private partial class ViewBuilder
    {
        public static object BuildView(IServiceProvider serviceProvider)
        {
            // The provider must supply an IRootObjectProvider whose root is a MainWindow. A
            // missing service makes the next line throw, and a different root type fails the cast.
            var rootProvider = (IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!;
            var root = (MainWindow)rootProvider.RootObject;

            var button = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                BorderThickness = new Avalonia.Thickness(0),
            };
            button.Classes.Add("chrome");
            // Handlers are attached to every button this method builds, so all rows share the
            // window's picking and context-menu logic.
            button.Click += root.OnRepositoryPicked;
            button.ContextRequested += root.OnRowContextRequested;

            var openItem = CreateCommandItem("OpenRepositoryCommand");
            // This header is bound rather than fixed, so its text follows the window view model's
            // OpenRepositoryHeader value.
            openItem.Bind(MenuItem.HeaderProperty, WindowBinding("OpenRepositoryHeader"));

            var terminalItem = CreateCommandItem("OpenInTerminalCommand");
            terminalItem.Header = "Open in terminal";

            var editorItem = CreateCommandItem("OpenInExternalEditorCommand");
            editorItem.Header = "Open in external editor";

            var removeItem = CreateCommandItem("RemoveRepositoryCommand");
            removeItem.Header = "Remove…";

            var flyout = new MenuFlyout();
            flyout.Items.Add(openItem);
            flyout.Items.Add(terminalItem);
            flyout.Items.Add(editorItem);
            flyout.Items.Add(new Separator());
            flyout.Items.Add(removeItem);
            button.ContextFlyout = flyout;

            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Background = Brushes.Transparent,
            };
            button.Content = panel;

            // Child elements are not hit-test visible, so clicks and right-clicks over them reach
            // the button itself.
            panel.Children.Add(new LucideIcon
            {
                Kind = LucideIconKind.FolderGit2,
                Size = 16,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
            });

            var nameText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
            };
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            panel.Children.Add(nameText);

            var statusText = new TextBlock
            {
                FontStyle = FontStyle.Italic,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
            };
            statusText.Bind(TextBlock.TextProperty, new Binding("StatusLabel"));
            // The brush is looked up from statusText's own place in the tree, so it resolves once
            // the row is attached and updates if the resource changes.
            statusText.Bind(TextBlock.ForegroundProperty, statusText.GetResourceObservable("BadgeRemovedBrush"));
            panel.Children.Add(statusText);

            var pathText = new TextBlock
            {
                Opacity = 0.55,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
            };
            pathText.Bind(TextBlock.TextProperty, new Binding("Path"));
            panel.Children.Add(pathText);

            var markerIcon = new LucideIcon
            {
                Size = 13,
                Opacity = 0.6,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
            };
            markerIcon.Bind(LucideIcon.KindProperty, new Binding("RemoteIcon"));
            // The marker takes up no space unless HasRemoteIcon is true.
            markerIcon.Bind(Avalonia.Visual.IsVisibleProperty, new Binding("HasRemoteIcon"));
            markerIcon.Bind(ToolTip.TipProperty, new Binding("RemoteTooltip"));
            panel.Children.Add(markerIcon);

            return button;
        }

        private static MenuItem CreateCommandItem(string commandPath)
        {
            var item = new MenuItem();
            item.Bind(MenuItem.CommandProperty, WindowBinding(commandPath));
            // An empty path binds to the row's own DataContext, so the command knows which
            // repository it acts on.
            item.Bind(MenuItem.CommandParameterProperty, new Binding());
            return item;
        }

        /// <summary>
        /// Paths get a "DataContext." prefix and resolve against the nearest Window ancestor,
        /// because the row's own DataContext is the repository item. For example,
        /// "RemoveRepositoryCommand" becomes "DataContext.RemoveRepositoryCommand" on the window.
        /// </summary>
        private static Binding WindowBinding(string path) =>
            new Binding("DataContext." + path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(Window),
                },
            };
    }
}
