/*
 * Builds the visual tree for one inbox row in code and returns a StackPanel root that holds, top
 * to bottom, a pinned-section header, a pinned divider and the row body. Most elements bind to
 * properties of the row's own data context. List-wide values such as the pinned count, the
 * commands and the list width come through FromList, which reads the DataContext of the nearest
 * ListBox ancestor. Theme brushes are attached with BindResource, and colours that depend on a
 * row's tone go through a converter that FindConverter resolves as a static resource from the
 * service provider passed to Build_8. The provider must be able to resolve the "Indent", "Tone"
 * and "Fraction" keys at build time.
 */
using System;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

using Zensavex.App.Controls;
using Lucide.Avalonia;

namespace Zensavex.App.Views
{
    public partial class InboxPanelView: Avalonia.Controls.UserControl
    {
        private partial class XamlClosure_24
        {
            /// <summary>
            /// Fixed icon kinds, cast from integers. PinIcon is shared by the pinned header and the
            /// pin action button, and each of the others feeds exactly one RowAction button in
            /// Build_8.
            /// </summary>
            private static readonly LucideIconKind PinIcon = (LucideIconKind)1167;
            private static readonly LucideIconKind UnpinIcon = (LucideIconKind)1166;
            private static readonly LucideIconKind SnoozeIcon = (LucideIconKind)437;
            private static readonly LucideIconKind MarkDoneIcon = (LucideIconKind)10;
            private static readonly LucideIconKind DismissIcon = (LucideIconKind)52;
            private static readonly LucideIconKind RestoreIcon = (LucideIconKind)50;

            /// <summary>
            /// Called once per row. Every element, binding and name scope is created fresh on each
            /// call, so rows share nothing but the static icon fields and whatever the bindings
            /// resolve to.
            /// </summary>
            public static object Build_8(global::System.IServiceProvider serviceProvider)
            {
                var root = new StackPanel();
                var nameScope = new NameScope();
                // Each row gets its own NameScope, so every built row can register the same four
                // names ("RowTitleLine", "RowMetaLine", "RowMetaFill", "RowReasonSeparator")
                // without them colliding across rows.
                NameScope.SetNameScope(root, nameScope);

                // Pinned section header
                var pinnedHeader = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6d,
                    Margin = new Thickness(10d, 4d, 10d, 8d),
                };
                root.Children.Add(pinnedHeader);
                // The header exists in every row but is shown only when the item's IsPinnedHeader
                // is true.
                pinnedHeader.Bind(Visual.IsVisibleProperty, new Binding("IsPinnedHeader"));

                var pinnedIcon = new LucideIcon
                {
                    Kind = PinIcon,
                    Size = 11d,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                pinnedHeader.Children.Add(pinnedIcon);
                BindResource(pinnedIcon, LucideIcon.ForegroundProperty, "TextFaintBrush");

                var pinnedLabel = new TextBlock
                {
                    Text = "PINNED",
                    VerticalAlignment = VerticalAlignment.Center,
                };
                pinnedLabel.Classes.Add("section-header");
                pinnedHeader.Children.Add(pinnedLabel);

                // The "tnum" font feature asks for tabular digits, all the same width, so the
                // count keeps a steady width as its value changes.
                var pinnedCount = new TextBlock
                {
                    FontSize = 10d,
                    FontFeatures = new FontFeatureCollection { FontFeature.Parse("tnum") },
                    VerticalAlignment = VerticalAlignment.Center,
                };
                pinnedHeader.Children.Add(pinnedCount);
                // PinnedCount is read from the enclosing ListBox's DataContext rather than from
                // the row item, so every header shows the same list-wide value.
                pinnedCount.Bind(TextBlock.TextProperty, FromList("PinnedCount"));
                BindResource(pinnedCount, TextBlock.ForegroundProperty, "TextFaintBrush");

                var pinnedDivider = new Border
                {
                    Height = 1d,
                    Margin = new Thickness(10d, 3d, 10d, 9d),
                };
                pinnedDivider.Classes.Add("pinned-divider");
                root.Children.Add(pinnedDivider);
                BindResource(pinnedDivider, Border.BackgroundProperty, "BorderSoftBrush");
                // The divider is a separate child of the root, below the header. It shows only
                // when the item's IsLastPinned is true.
                pinnedDivider.Bind(Visual.IsVisibleProperty, new Binding("IsLastPinned"));

                // Row body
                var rowBody = new Border();
                rowBody.Classes.Add("row-body");
                root.Children.Add(rowBody);

                var rowPanel = new Panel();
                rowBody.Child = rowPanel;

                // The -8 left margin places the dot 8 px to the left of the panel's edge, outside
                // the row content. IsHitTestVisible false lets pointer input pass through it to
                // the row.
                var unreadDot = new Ellipse
                {
                    Width = 6d,
                    Height = 6d,
                    Margin = new Thickness(-8d, 0d, 0d, 0d),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center,
                    IsHitTestVisible = false,
                };
                unreadDot.Classes.Add("unread-dot");
                // Dot and grid are layered in the same Panel, so the dot does not take any layout
                // space from the grid.
                rowPanel.Children.Add(unreadDot);
                BindResource(unreadDot, Shape.FillProperty, "AccentBrush");
                unreadDot.Bind(Visual.IsVisibleProperty, new Binding("IsUnread"));

                var rowGrid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                    ColumnSpacing = 10d,
                };
                rowPanel.Children.Add(rowGrid);
                // The grid's Margin comes from the item's Depth through the "Indent" converter.
                // This is the only place nesting depth affects layout.
                rowGrid.Bind(Layoutable.MarginProperty, new Binding("Depth") { Converter = FindConverter(serviceProvider, "Indent") });

                // Column 0: tree toggle and icon tile
                var leading = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 2d,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(leading, 0);
                rowGrid.Children.Add(leading);

                // The fixed 16 px slot keeps its width when the toggle inside is hidden, so the
                // icon tiles of rows with and without children stay in line.
                var toggleSlot = new Panel { Width = 16d };
                leading.Children.Add(toggleSlot);

                var treeToggle = new Button();
                treeToggle.Classes.Add("tree-toggle");
                toggleSlot.Children.Add(treeToggle);
                treeToggle.Bind(Visual.IsVisibleProperty, new Binding("HasChildren"));
                treeToggle.Bind(ContentControl.ContentProperty, new Binding("ExpanderGlyph"));
                ToolTip.SetTip(treeToggle, "Show nested tasks");
                treeToggle.Bind(Button.CommandProperty, FromList("ToggleExpandCommand"));
                // An empty Binding passes the row item itself as the parameter. The single
                // ToggleExpandCommand on the list's DataContext therefore knows which row to act
                // on.
                treeToggle.Bind(Button.CommandParameterProperty, new Binding());

                var tile = new Border
                {
                    Width = 28d,
                    Height = 28d,
                    CornerRadius = new CornerRadius(8d),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                leading.Children.Add(tile);
                // The tile and its icon use the same Tone value. The "tile" parameter selects the
                // background variant, and the null parameter for the icon foreground leaves
                // ConverterParameter unset.
                tile.Bind(Border.BackgroundProperty, Tone(serviceProvider, "Tone", "tile"));

                var tileIcon = new LucideIcon
                {
                    Size = 15d,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                tile.Child = tileIcon;
                tileIcon.Bind(LucideIcon.KindProperty, new Binding("Icon"));
                tileIcon.Bind(ToolTip.TipProperty, new Binding("KindLabel"));
                tileIcon.Bind(LucideIcon.ForegroundProperty, Tone(serviceProvider, "Tone", null));

                // Column 1: title line and meta line
                var body = new StackPanel
                {
                    Spacing = 2d,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(body, 1);
                rowGrid.Children.Add(body);

                // Registered under its Name in the row's scope so it can be looked up by that name
                // later.
                var titleLine = new TrimOrderPanel { Name = "RowTitleLine", Spacing = 7d };
                nameScope.Register("RowTitleLine", titleLine);
                body.Children.Add(titleLine);

                var prefix = new TextBlock
                {
                    FontSize = 11d,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.LeadingCharacterEllipsis,
                };
                prefix.Classes.Add("mono");
                prefix.Classes.Add("faint");
                titleLine.Children.Add(prefix);
                prefix.Bind(TextBlock.TextProperty, new Binding("Prefix"));
                prefix.Bind(Visual.IsVisibleProperty, new Binding("HasPrefix"));
                // TrimOrder and Floor are attached values read by TrimOrderPanel. The prefix gets
                // order 1 and floor 48, and the title gets order 2 and floor 40.
                TrimOrderPanel.SetTrimOrder(prefix, 1);
                TrimOrderPanel.SetFloor(prefix, 48d);

                var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
                title.Classes.Add("row-title");
                titleLine.Children.Add(title);
                // BindClass adds or removes the style class as the bound boolean changes, so the
                // "unread" and "placeholder" looks come from styles and not from properties set
                // here.
                title.BindClass("unread", new Binding("IsUnread"), null);
                title.BindClass("placeholder", new Binding("IsPlaceholder"), null);
                title.Bind(TextBlock.TextProperty, new Binding("Title"));
                TrimOrderPanel.SetTrimOrder(title, 2);
                TrimOrderPanel.SetFloor(title, 40d);

                var metaDock = new DockPanel { HorizontalSpacing = 6d };
                body.Children.Add(metaDock);

                var groupBadge = new Border();
                // The badge is docked right and added before the meta line. The meta line, as the
                // last DockPanel child, fills the remaining width, so adding them in the other
                // order would change the layout.
                DockPanel.SetDock(groupBadge, Dock.Right);
                groupBadge.Classes.Add("mono-badge");
                metaDock.Children.Add(groupBadge);
                groupBadge.Bind(Visual.IsVisibleProperty, new Binding("IsGrouped"));
                ToolTip.SetTip(groupBadge, "Several events collapsed into this row");

                var groupCount = new TextBlock();
                groupBadge.Child = groupCount;
                groupCount.Bind(TextBlock.TextProperty, new Binding("GroupCountText"));

                var metaLine = new TrimOrderPanel
                {
                    Name = "RowMetaLine",
                    Spacing = 6d,
                    HorizontalAlignment = HorizontalAlignment.Left,
                };
                nameScope.Register("RowMetaLine", metaLine);
                metaDock.Children.Add(metaLine);

                var metaIcon = new Path
                {
                    Width = 10d,
                    Height = 10d,
                    Stretch = Stretch.Uniform,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                metaLine.Children.Add(metaIcon);
                metaIcon.Bind(Path.DataProperty, new Binding("MetaIcon"));
                BindResource(metaIcon, Shape.FillProperty, "TextFaintBrush");
                metaIcon.Bind(ToolTip.TipProperty, new Binding("MetaLabel"));
                // The icon shows only when MetaIcon is non-null. Without this, a row with no icon
                // would still reserve its 10 px and the spacing after it.
                metaIcon.Bind(Visual.IsVisibleProperty, new Binding("MetaIcon") { Converter = ObjectConverters.IsNotNull });

                var metaLabel = new TextBlock
                {
                    FontSize = 11.5d,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                metaLine.Children.Add(metaLabel);
                metaLabel.Bind(TextBlock.TextProperty, new Binding("MetaLabel"));
                metaLabel.Bind(Visual.IsVisibleProperty, new Binding("HasMetaLabel"));
                BindResource(metaLabel, TextBlock.ForegroundProperty, "TextMutedBrush");

                var context = new TextBlock
                {
                    FontSize = 11.5d,
                    VerticalAlignment = VerticalAlignment.Center,
                    MaxWidth = 200d,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                metaLine.Children.Add(context);
                context.Bind(TextBlock.TextProperty, new Binding("Context"));
                // Inside the meta line, context is order 1 (floor 44), the detail grid is order 2
                // (floor 36) and the fill panel is order 3 (floor 44). The icon and label carry no
                // TrimOrder.
                TrimOrderPanel.SetTrimOrder(context, 1);
                TrimOrderPanel.SetFloor(context, 44d);
                context.Bind(Visual.IsVisibleProperty, new Binding("HasContext"));
                BindResource(context, TextBlock.ForegroundProperty, "TextMutedBrush");

                // ClipToBounds stops the separator and detail text from drawing past the grid if
                // it is laid out narrower than its content.
                var detailGrid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                    ColumnSpacing = 6d,
                    ClipToBounds = true,
                };
                metaLine.Children.Add(detailGrid);
                detailGrid.Bind(Visual.IsVisibleProperty, new Binding("HasDetail"));
                TrimOrderPanel.SetTrimOrder(detailGrid, 2);
                TrimOrderPanel.SetFloor(detailGrid, 36d);

                var detailSeparator = new TextBlock
                {
                    Text = "·",
                    FontSize = 11.5d,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(detailSeparator, 0);
                detailGrid.Children.Add(detailSeparator);
                // The separator has its own visibility flag, HasDetailSeparator, apart from
                // HasDetail on the grid, so the detail text can show without the dot before it.
                detailSeparator.Bind(Visual.IsVisibleProperty, new Binding("HasDetailSeparator"));
                BindResource(detailSeparator, TextBlock.ForegroundProperty, "TextFaintBrush");

                var detail = new TextBlock
                {
                    FontSize = 10.5d,
                    VerticalAlignment = VerticalAlignment.Center,
                    MaxWidth = 200d,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                Grid.SetColumn(detail, 1);
                detail.Classes.Add("mono");
                detail.Classes.Add("faint");
                detailGrid.Children.Add(detail);
                detail.Bind(TextBlock.TextProperty, new Binding("Detail"));

                // The actor grid and the reason grid are both children of this one Panel. They
                // occupy the same area, and their visibility bindings decide what is drawn there.
                // ClipToBounds keeps either one from spilling outside.
                var metaFill = new Panel { Name = "RowMetaFill", ClipToBounds = true };
                nameScope.Register("RowMetaFill", metaFill);
                metaLine.Children.Add(metaFill);
                TrimOrderPanel.SetTrimOrder(metaFill, 3);
                TrimOrderPanel.SetFloor(metaFill, 44d);

                var actorGrid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                    ColumnSpacing = 5d,
                    HorizontalAlignment = HorizontalAlignment.Left,
                };
                metaFill.Children.Add(actorGrid);
                actorGrid.Bind(Visual.IsVisibleProperty, new Binding("HasActor"));

                var avatar = new Border
                {
                    Width = 14d,
                    Height = 14d,
                    CornerRadius = new CornerRadius(7d),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(avatar, 0);
                actorGrid.Children.Add(avatar);
                BindResource(avatar, Border.BackgroundProperty, "SurfaceRaisedBrush");

                var initials = new TextBlock
                {
                    FontSize = 8d,
                    FontWeight = FontWeight.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                avatar.Child = initials;
                initials.Bind(TextBlock.TextProperty, new Binding("ActorInitials"));
                BindResource(initials, TextBlock.ForegroundProperty, "TextSecondaryBrush");

                // MinWidth 0 lets the "*" column shrink the name below its text width, so the
                // ellipsis can take effect.
                var actorName = new TextBlock
                {
                    FontSize = 11.5d,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MinWidth = 0d,
                };
                Grid.SetColumn(actorName, 1);
                actorGrid.Children.Add(actorName);
                actorName.Bind(TextBlock.TextProperty, new Binding("ActorName"));
                BindResource(actorName, TextBlock.ForegroundProperty, "TextSecondaryBrush");

                var reasonGrid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                    ColumnSpacing = 6d,
                    HorizontalAlignment = HorizontalAlignment.Left,
                };
                metaFill.Children.Add(reasonGrid);
                reasonGrid.Bind(Visual.IsVisibleProperty, new Binding("HasReason"));

                var reasonSeparator = new TextBlock
                {
                    Name = "RowReasonSeparator",
                    Text = "·",
                    FontSize = 11.5d,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // Registered by name like the row's panels, so it can be found in the row's scope.
                nameScope.Register("RowReasonSeparator", reasonSeparator);
                Grid.SetColumn(reasonSeparator, 0);
                reasonGrid.Children.Add(reasonSeparator);
                BindResource(reasonSeparator, TextBlock.ForegroundProperty, "TextFaintBrush");

                var reason = new TextBlock
                {
                    FontSize = 11.5d,
                    FontWeight = FontWeight.Medium,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(reason, 1);
                reason.Classes.Add("row-reason");
                reasonGrid.Children.Add(reason);
                reason.Bind(TextBlock.TextProperty, new Binding("Reason"));
                // The reason colour binds to ReasonTone, not Tone, so it can differ from the tile
                // and pill. The "tint-text" parameter is the same one the kind label uses.
                reason.Bind(TextBlock.ForegroundProperty, Tone(serviceProvider, "ReasonTone", "tint-text"));

                // Column 2: summary, kind pill, time and actions
                var trailing = new StackPanel
                {
                    Spacing = 2d,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Right,
                };
                Grid.SetColumn(trailing, 2);
                rowGrid.Children.Add(trailing);

                var summaryLine = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6d,
                    HorizontalAlignment = HorizontalAlignment.Right,
                };
                trailing.Children.Add(summaryLine);

                var childSummary = new TextBlock
                {
                    FontSize = 11.5d,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                summaryLine.Children.Add(childSummary);
                childSummary.Bind(TextBlock.TextProperty, new Binding("ChildSummary"));
                ToolTip.SetTip(childSummary, "Select the arrow to show nested tasks");
                BindResource(childSummary, TextBlock.ForegroundProperty, "TextMutedBrush");

                var kindPill = new Border();
                kindPill.Classes.Add("tint-pill");
                summaryLine.Children.Add(kindPill);
                // The "!" prefix negates the bound boolean, so the pill is hidden on placeholder
                // rows.
                kindPill.Bind(Visual.IsVisibleProperty, new Binding("!IsPlaceholder"));
                var maxWidth = FromList("ListWidth");
                maxWidth.Converter = FindConverter(serviceProvider, "Fraction");
                maxWidth.ConverterParameter = "0.33";
                // MaxWidth follows the list's ListWidth through the "Fraction" converter with the
                // string parameter "0.33". The pill's cap changes as the list is resized.
                kindPill.Bind(Layoutable.MaxWidthProperty, maxWidth);
                kindPill.Bind(Border.BackgroundProperty, Tone(serviceProvider, "Tone", "tint-bg"));
                kindPill.Bind(Border.BorderBrushProperty, Tone(serviceProvider, "Tone", "tint-border"));

                var kindLabel = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
                kindPill.Child = kindLabel;
                kindLabel.Bind(TextBlock.TextProperty, new Binding("KindLabel"));
                kindLabel.Bind(TextBlock.ForegroundProperty, Tone(serviceProvider, "Tone", "tint-text"));

                // MinHeight 20 gives the slot a height of at least 20 even when its children are
                // smaller or hidden.
                var timeSlot = new Panel
                {
                    MinHeight = 20d,
                    HorizontalAlignment = HorizontalAlignment.Right,
                };
                trailing.Children.Add(timeSlot);

                var time = new TextBlock
                {
                    FontSize = 11d,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                time.Classes.Add("row-time");
                // The time text and the action strip are both children of timeSlot and are drawn
                // over the same right-aligned area.
                timeSlot.Children.Add(time);
                time.Bind(TextBlock.TextProperty, new Binding("TimeLabel"));
                BindResource(time, TextBlock.ForegroundProperty, "TextFaintBrush");

                var actions = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 1d,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                actions.Classes.Add("row-actions");
                timeSlot.Children.Add(actions);

                // Pin and Unpin both call TogglePinCommand. CanPin and CanUnpin on the item decide
                // which of the two buttons is visible.
                var pin = RowAction(PinIcon, "CanPin", "TogglePinCommand");
                ToolTip.SetTip(pin, "Pin");
                actions.Children.Add(pin);

                var unpin = RowAction(UnpinIcon, "CanUnpin", "TogglePinCommand");
                ToolTip.SetTip(unpin, "Unpin");
                actions.Children.Add(unpin);

                var snooze = RowAction(SnoozeIcon, "CanSnooze", "SnoozeCommand");
                // This tooltip is fixed text and does not change with the row's data.
                ToolTip.SetTip(snooze, "Snooze · until tomorrow, 9:00");
                actions.Children.Add(snooze);

                var markDone = RowAction(MarkDoneIcon, "CanMarkDone", "MarkDoneCommand");
                // The Mark Done and Dismiss tooltips are bound per item, unlike the fixed texts on
                // Pin, Unpin, Snooze and Restore.
                markDone.Bind(ToolTip.TipProperty, new Binding("MarkDoneTip"));
                actions.Children.Add(markDone);

                var dismiss = RowAction(DismissIcon, "CanDismiss", "DismissCommand");
                dismiss.Bind(ToolTip.TipProperty, new Binding("DismissTip"));
                actions.Children.Add(dismiss);

                var restore = RowAction(RestoreIcon, "CanRestore", "RestoreCommand");
                ToolTip.SetTip(restore, "Restore");
                actions.Children.Add(restore);

                return root;
            }

            /// <summary>
            /// Builds one 13 px icon button with the "row-icon" class. Its visibility is bound to
            /// the item's boolean named by visibleWhen, its command is read from the ListBox's
            /// DataContext, and the row item is its parameter. One command object can therefore
            /// serve every row.
            /// </summary>
            private static Button RowAction(LucideIconKind icon, string visibleWhen, string command)
            {
                var button = new Button { Content = new LucideIcon { Kind = icon, Size = 13d } };
                button.Classes.Add("row-icon");
                button.Bind(Visual.IsVisibleProperty, new Binding(visibleWhen));
                button.Bind(Button.CommandProperty, FromList(command));
                button.Bind(Button.CommandParameterProperty, new Binding());
                return button;
            }

            /// <summary>
            /// Prefixes the path with "DataContext." and evaluates it on the nearest ListBox
            /// ancestor. For example, FromList("SnoozeCommand") becomes the path
            /// "DataContext.SnoozeCommand" on that ListBox. Build_8 sets a converter on the
            /// returned binding in one place, and this works because each call returns a new
            /// Binding.
            /// </summary>
            private static Binding FromList(string path) => new Binding("DataContext." + path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBox) },
            };

            /// <summary>
            /// Always applies the "Tone" converter to the given item path and sets
            /// ConverterParameter only when a parameter is given. For example, Tone(sp,
            /// "ReasonTone", "tint-text") gives Binding("ReasonTone") with that converter and
            /// parameter "tint-text", while a null parameter leaves ConverterParameter unset.
            /// </summary>
            private static Binding Tone(IServiceProvider serviceProvider, string path, string? parameter)
            {
                var binding = new Binding(path) { Converter = FindConverter(serviceProvider, "Tone") };
                if (parameter != null)
                    binding.ConverterParameter = parameter;
                return binding;
            }

            /// <summary>
            /// Resolves the key once, at build time, through the given provider. The "as" cast
            /// yields null when the resource is not an IValueConverter, and the binding then runs
            /// without a converter.
            /// </summary>
            private static IValueConverter? FindConverter(IServiceProvider serviceProvider, string key) =>
                new StaticResourceExtension(key).ProvideValue(serviceProvider) as IValueConverter;

            /// <summary>
            /// Binds the property to the resource's observable, not to a single lookup, so the
            /// target picks up a new value whenever the resource under that key changes.
            /// </summary>
            private static void BindResource(Control target, AvaloniaProperty property, string key) =>
                target.Bind(property, target.GetResourceObservable(key));
        }
    }
}
