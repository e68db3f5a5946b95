/*
 * Builds parts of the integrations settings view in code and registers a focus behavior for input
 * elements. The static constructor adds a class handler so that when the take-focus value turns
 * true on any input element, focus is requested later on the UI thread if the element is still
 * flagged, visible and enabled. The template factory gives a content control a dashed rounded
 * outline behind a centered content presenter. The permissions panel shows a header and two lists
 * bound to FlavorGuides and PermissionNotes on the data context, and each guide item nests its own
 * Permissions and Notes lists.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Zensavex.Application.Dto;

namespace Zensavex.App.Views;

public partial class IntegrationsSettingsView : UserControl
{
    static IntegrationsSettingsView()
    {
        TakeFocusProperty.Changed.AddClassHandler<InputElement>(
            (element, change) =>
            {
                // Only a change to true goes on; false or cleared values trigger nothing.
                if (change.NewValue is not true) return;

                // Posting at Loaded priority defers the focus call until higher-priority
                // dispatcher work, such as layout, has run.
                Dispatcher.UIThread.Post(() =>
                {
                    // The flag is read again because it may have been reset before the posted
                    // callback runs, and hidden or disabled elements cannot take focus.
                    if (GetTakeFocus(element)
                        && element.IsEffectivelyVisible
                        && element.IsEffectivelyEnabled)
                    {
                        element.Focus();
                    }
                }, DispatcherPriority.Loaded);
            });
    }

    private static FuncControlTemplate<ContentControl> CreateDashedOutlineTemplate() =>
        new((control, scope) =>
        {
            var panel = new Panel();

            var outline = new Rectangle
            {
                Name = "DashedOutline",
                RadiusX = 7,
                RadiusY = 7
            };
            // Registering the part in the name scope lets styles and code look it up by name.
            scope.Register("DashedOutline", outline);
            outline.Classes.Add("dashed");
            // Binding to the resource observable lets the stroke follow later changes to the
            // FieldBorderBrush resource, such as a theme switch.
            outline.Bind(Shape.StrokeProperty, outline.GetResourceObservable("FieldBorderBrush"));
            outline.Bind(Shape.FillProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            panel.Children.Add(outline);

            var presenter = new ContentPresenter
            {
                Name = "PART_ContentPresenter",
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // PART_ContentPresenter is the part name a ContentControl uses to host its content.
            scope.Register("PART_ContentPresenter", presenter);
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            presenter.Bind(ContentPresenter.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
            panel.Children.Add(presenter);

            return panel;
        });

    private static Control CreateRequiredPermissionsPanel()
    {
        var panel = new StackPanel { Spacing = 6 };

        var header = new TextBlock
        {
            Text = "Required permissions",
            FontWeight = FontWeight.SemiBold,
            FontSize = 11.5
        };
        header.Bind(TextBlock.ForegroundProperty, header.GetResourceObservable("TextPrimaryBrush"));
        panel.Children.Add(header);

        var guides = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel>(() => new StackPanel { Spacing = 8 }),
            ItemTemplate = new FuncDataTemplate<TokenFlavorGuide>((_, _) => CreateFlavorGuideItem())
        };
        // A binding with no source resolves against the inherited DataContext, so the list stays
        // empty until a context exposing FlavorGuides is set.
        guides.Bind(ItemsControl.ItemsSourceProperty, new Binding("FlavorGuides"));
        panel.Children.Add(guides);

        var notes = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<string>((_, _) => CreatePermissionsNote())
        };
        notes.Bind(ItemsControl.ItemsSourceProperty, new Binding("PermissionNotes"));
        panel.Children.Add(notes);

        return panel;
    }

    private static Control CreateFlavorGuideItem()
    {
        var panel = new StackPanel { Spacing = 2 };

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 11
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("TextMutedBrush"));
        panel.Children.Add(title);

        var permissions = new ItemsControl
        {
            Margin = new Thickness(10, 0, 0, 0),
            ItemTemplate = new FuncDataTemplate<TokenPermission>((_, _) => CreatePermissionItem())
        };
        permissions.Bind(ItemsControl.ItemsSourceProperty, new Binding("Permissions"));
        panel.Children.Add(permissions);

        var notes = new ItemsControl
        {
            Margin = new Thickness(10, 2, 0, 0),
            ItemTemplate = new FuncDataTemplate<string>((_, _) => CreateGuideNote())
        };
        notes.Bind(ItemsControl.ItemsSourceProperty, new Binding("Notes"));
        panel.Children.Add(notes);

        return panel;
    }
}
