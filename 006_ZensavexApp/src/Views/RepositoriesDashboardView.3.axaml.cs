/*
 * Builds one row of a repository list in code: a four-column grid with an icon, a bold name, a
 * dimmed path and an action cell. Each element binds to the row's own data context through
 * IconKind, IconBrushKey, Name, Path, ActionLabel, HasSession, Session and Repository. Two buttons
 * share the action cell, and HasSession decides which one shows. Their commands come from the
 * enclosing Window's data context through WindowBinding, while each command parameter comes from
 * the row item.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Metadata;
using Avalonia.Threading;
using Zensavex.App.Converters;
using Zensavex.App.Interop;
using Zensavex.App.Services;
using Zensavex.App.ViewModels;
using Avalonia.Markup.Xaml;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

public partial class RepositoriesDashboardView : UserControl
{
    private partial class XamlBuilder
    {
        /// <summary>
        /// The service provider is used only to obtain the brush converter. The method returns the
        /// finished grid as the row's root.
        /// </summary>
        public static object BuildViewTree(IServiceProvider serviceProvider)
        {
            // The star column gives the path whatever width is left, so a long path is trimmed
            // before the icon, name or buttons lose space.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
                ColumnSpacing = 9,
                Margin = new Thickness(8, 4.5, 8, 4.5),
            };

            var icon = new LucideIcon
            {
                Size = 13,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(icon, 0);
            row.Children.Add(icon);
            icon.Bind(LucideIcon.KindProperty, new Binding("IconKind"));
            // IconBrushKey holds a resource key rather than a brush, so BrushKeyConverter turns it
            // into the brush to paint with.
            icon.Bind(LucideIcon.ForegroundProperty, new Binding("IconBrushKey")
            {
                Converter = (IValueConverter)new BrushKeyConverter().ProvideValue(serviceProvider),
            });

            // MaxWidth caps the name at 168 so a long name cannot crowd the path column out, and
            // the ellipsis marks the cut.
            var nameText = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                MaxWidth = 168,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(nameText, 1);
            row.Children.Add(nameText);
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            // A resource observable, unlike a one-time lookup, keeps the foreground in step if the
            // resource value changes later.
            nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("TextPrimaryBrush"));

            var pathText = new TextBlock
            {
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(pathText, 2);
            row.Children.Add(pathText);
            pathText.Bind(TextBlock.TextProperty, new Binding("Path"));
            pathText.Bind(TextBlock.ForegroundProperty, pathText.GetResourceObservable("TextDimBrush"));

            // A Panel overlays its children in one cell. Because the two buttons bind to
            // HasSession and "!HasSession", exactly one of them is visible.
            var actions = new Panel();
            Grid.SetColumn(actions, 3);
            row.Children.Add(actions);

            var openSessionButton = new Button
            {
                Padding = new Thickness(9, 2.5, 9, 2.5),
                FontSize = 11,
            };
            openSessionButton.Classes.Add("outline");
            actions.Children.Add(openSessionButton);
            openSessionButton.Bind(ContentControl.ContentProperty, new Binding("ActionLabel"));
            openSessionButton.Bind(Visual.IsVisibleProperty, new Binding("HasSession"));
            // The row's data context is the list item, so the command has to be looked up on the
            // window's view model.
            openSessionButton.Bind(Button.CommandProperty, WindowBinding("FocusSessionCommand"));
            openSessionButton.Bind(Button.CommandParameterProperty, new Binding("Session"));

            var openRepositoryButton = new Button
            {
                Padding = new Thickness(9, 2.5, 9, 2.5),
                FontSize = 11,
            };
            openRepositoryButton.Classes.Add("outline");
            actions.Children.Add(openRepositoryButton);
            openRepositoryButton.Bind(ContentControl.ContentProperty, new Binding("ActionLabel"));
            openRepositoryButton.Bind(Visual.IsVisibleProperty, new Binding("!HasSession"));
            openRepositoryButton.Bind(Button.CommandProperty, WindowBinding("OpenRepositoryCommand"));
            openRepositoryButton.Bind(Button.CommandParameterProperty, new Binding("Repository"));

            return row;
        }

        /// <summary>
        /// This prefixes the path with "DataContext." and resolves it on the nearest Window
        /// ancestor, so "OpenRepositoryCommand" becomes DataContext.OpenRepositoryCommand on that
        /// window. The binding only resolves once the row sits inside a Window.
        /// </summary>
        private static Binding WindowBinding(string path)
        {
            return new Binding("DataContext." + path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(Window),
                },
            };
        }
    }
}
