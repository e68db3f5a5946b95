/*
 * Builds the inbox detail area in code as a vertical stack of two item lists bound to the current
 * data context. The first list shows the DetailPills collection with the PillTemplate resource,
 * wraps its items horizontally, and is hidden whenever HasDetailPills is false. The second list
 * shows DetailChecks in a vertical stack, with one card per InboxCheckCard from
 * BuildCheckCardTemplate. Both lists are registered in the name scope so they can be looked up by
 * name.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Threading;
using Zensavex.App.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.Views;

public partial class InboxPanelView : UserControl
{
    private partial class InboxPanelBuilder
    {
        public static object BuildInboxPanel(IServiceProvider serviceProvider)
        {
            // The `as` cast yields null when no INameScope is available, and the `?.` calls below
            // then skip registration.
            var nameScope = serviceProvider.GetService(typeof(INameScope)) as INameScope;
            var root = new StackPanel { Spacing = 12 };

            var detailPills = new ItemsControl();
            root.Children.Add(detailPills);
            detailPills.Name = "DetailPills";
            nameScope?.Register("DetailPills", detailPills);
            detailPills.Bind(ItemsControl.ItemsSourceProperty, new Binding("DetailPills"));
            detailPills.Bind(Visual.IsVisibleProperty, new Binding("HasDetailPills"));
            // If the resource is not an IDataTemplate, the cast leaves ItemTemplate null.
            detailPills.ItemTemplate = new StaticResourceExtension("PillTemplate").ProvideValue(serviceProvider) as IDataTemplate;
            // The FuncTemplate builds a new WrapPanel each time the template is applied, so no
            // panel instance is shared.
            detailPills.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildDetailPillsPanel(serviceProvider));

            var detailChecks = new ItemsControl();
            root.Children.Add(detailChecks);
            detailChecks.Name = "DetailChecks";
            nameScope?.Register("DetailChecks", detailChecks);
            detailChecks.Bind(ItemsControl.ItemsSourceProperty, new Binding("DetailChecks"));
            detailChecks.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildDetailChecksPanel(serviceProvider));
            // The item argument is not passed on, so every check card is built the same way.
            detailChecks.ItemTemplate = new FuncDataTemplate<InboxCheckCard>((card, scope) => (Control)BuildCheckCardTemplate(serviceProvider));

            return root;
        }

        public static object BuildDetailPillsPanel(IServiceProvider serviceProvider)
        {
            return new WrapPanel
            {
                Orientation = Orientation.Horizontal,
                ItemSpacing = 6,
                LineSpacing = 6
            };
        }

        public static object BuildDetailChecksPanel(IServiceProvider serviceProvider)
        {
            return new StackPanel { Spacing = 8 };
        }
    }
}
