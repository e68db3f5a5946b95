/*
 * Builds a horizontal row for one start-card entry: a thin connector line followed by a slot whose
 * three stacked 22×22 tiles are each shown or hidden by their own bound property. Build_7 creates
 * each control between BeginInit and EndInit, and it keeps the context's parent stack in step with
 * the visual tree through matched PushParent and PopParent calls. CreateTile sets up the shared
 * tile shape, and the caller finishes each tile. Path, WithConverter, ProvideBinding and
 * ProvideResource turn property chains and resource keys into bindings, and they set the context's
 * target property only while a value is being provided.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using CompiledAvaloniaXaml;
using Lucide.Avalonia;

namespace Zensavex.App.Views;

public partial class WorkflowSetupStartCardView : UserControl
{
    private partial class XamlClosure_68
    {
        public static object Build_7(IServiceProvider serviceProvider)
        {
            // The context carries the parent stack and the target property that every markup
            // extension below reads while it provides its value.
            XamlIlContext.Context<WorkflowSetupStartCardView> context = CreateContext(serviceProvider);
            var row = new StackPanel();
            context.IntermediateRoot = row;
            ((ISupportInitialize)row).BeginInit();
            // Each PushParent must be matched by a PopParent before the parent's EndInit, so that
            // extensions provided for a child resolve against the correct ancestor.
            context.PushParent(row);
            row.Orientation = Orientation.Horizontal;

            // A 9×1 border centred vertically draws a short horizontal line in front of the tile,
            // and its visibility has its own binding.
            var connector = new Border();
            ((ISupportInitialize)connector).BeginInit();
            row.Children.Add(connector);
            context.PushParent(connector);
            connector.Width = 9.0;
            connector.Height = 1.0;
            connector.VerticalAlignment = VerticalAlignment.Center;
            connector.Bind(Visual.IsVisibleProperty, ProvideBinding(context, Path(XamlIlHelpers.aqoi()), Visual.IsVisibleProperty));
            connector.Bind(Border.BackgroundProperty, ProvideResource(context, "BorderSoftBrush", Border.BackgroundProperty));
            context.PopParent();
            ((ISupportInitialize)connector).EndInit();

            // Children of a Panel share the same area, so the step, node and pending tiles sit on
            // top of one another, and their IsVisible bindings decide which of them appear.
            var slot = new Panel();
            ((ISupportInitialize)slot).BeginInit();
            row.Children.Add(slot);
            context.PushParent(slot);

            // CreateTile returns with the tile pushed and initialisation begun, so the PopParent
            // and EndInit further down close it.
            var stepTile = CreateTile(context, slot.Children);
            stepTile.Bind(Visual.IsVisibleProperty, ProvideBinding(context, Path(XamlIlHelpers.aqok()), Visual.IsVisibleProperty));
            // The same "Trigger" converter feeds the background, the border and the foreground
            // from one bound value; the parameter ("tile", "tile-border" or none) selects which
            // brush it returns.
            stepTile.Bind(Border.BackgroundProperty, ProvideBinding(context, WithConverter(context, Path(XamlIlHelpers.aqom()), "Trigger", "tile"), Border.BackgroundProperty));
            stepTile.Bind(Border.BorderBrushProperty, ProvideBinding(context, WithConverter(context, Path(XamlIlHelpers.aqom()), "Trigger", "tile-border"), Border.BorderBrushProperty));

            var stepContent = new Panel();
            ((ISupportInitialize)stepContent).BeginInit();
            stepTile.Child = stepContent;
            context.PushParent(stepContent);

            var stepNumber = new TextBlock();
            ((ISupportInitialize)stepNumber).BeginInit();
            stepContent.Children.Add(stepNumber);
            context.PushParent(stepNumber);
            // A two-step path reads aeix from the object found at aqom, so the text follows
            // changes at either level.
            stepNumber.Bind(TextBlock.TextProperty, ProvideBinding(context, Path(XamlIlHelpers.aqom(), XamlIlHelpers.aeix()), TextBlock.TextProperty));
            stepNumber.FontSize = 10.0;
            stepNumber.FontWeight = FontWeight.Bold;
            stepNumber.HorizontalAlignment = HorizontalAlignment.Center;
            stepNumber.VerticalAlignment = VerticalAlignment.Center;
            stepNumber.Bind(Visual.IsVisibleProperty, ProvideBinding(context, Path(XamlIlHelpers.aqoo()), Visual.IsVisibleProperty));
            stepNumber.Bind(TextBlock.ForegroundProperty, ProvideBinding(context, WithConverter(context, Path(XamlIlHelpers.aqom()), "Trigger", null), TextBlock.ForegroundProperty));
            context.PopParent();
            ((ISupportInitialize)stepNumber).EndInit();

            var stepIcon = new LucideIcon();
            ((ISupportInitialize)stepIcon).BeginInit();
            stepContent.Children.Add(stepIcon);
            context.PushParent(stepIcon);
            stepIcon.Bind(LucideIcon.KindProperty, ProvideBinding(context, Path(XamlIlHelpers.aqom(), XamlIlHelpers.aomv()), LucideIcon.KindProperty));
            stepIcon.Size = 11.0;
            stepIcon.Bind(Visual.IsVisibleProperty, ProvideBinding(context, Path(XamlIlHelpers.aqoq()), Visual.IsVisibleProperty));
            stepIcon.Bind(LucideIcon.ForegroundProperty, ProvideBinding(context, WithConverter(context, Path(XamlIlHelpers.aqom()), "Trigger", null), LucideIcon.ForegroundProperty));
            context.PopParent();
            ((ISupportInitialize)stepIcon).EndInit();

            // stepContent is popped and ended before stepTile, the reverse of the order in which
            // they were opened.
            context.PopParent();
            ((ISupportInitialize)stepContent).EndInit();
            context.PopParent();
            ((ISupportInitialize)stepTile).EndInit();

            // nodeTile repeats the step tile's brush pattern with the "NodeBrush" converter and
            // holds one icon instead of a number-or-icon pair.
            var nodeTile = CreateTile(context, slot.Children);
            nodeTile.Bind(Visual.IsVisibleProperty, ProvideBinding(context, Path(XamlIlHelpers.aqos()), Visual.IsVisibleProperty));
            nodeTile.Bind(Border.BackgroundProperty, ProvideBinding(context, WithConverter(context, Path(XamlIlHelpers.aqou()), "NodeBrush", "tile"), Border.BackgroundProperty));
            nodeTile.Bind(Border.BorderBrushProperty, ProvideBinding(context, WithConverter(context, Path(XamlIlHelpers.aqou()), "NodeBrush", "tile-border"), Border.BorderBrushProperty));

            var nodeIcon = new LucideIcon();
            ((ISupportInitialize)nodeIcon).BeginInit();
            nodeTile.Child = nodeIcon;
            context.PushParent(nodeIcon);
            nodeIcon.Bind(LucideIcon.KindProperty, ProvideBinding(context, Path(XamlIlHelpers.aqow()), LucideIcon.KindProperty));
            nodeIcon.Size = 11.0;
            nodeIcon.Bind(LucideIcon.ForegroundProperty, ProvideBinding(context, WithConverter(context, Path(XamlIlHelpers.aqou()), "NodeBrush", null), LucideIcon.ForegroundProperty));
            context.PopParent();
            ((ISupportInitialize)nodeIcon).EndInit();

            context.PopParent();
            ((ISupportInitialize)nodeTile).EndInit();

            // pendingTile has no child and no background binding; only its visibility and its
            // border brush are set.
            var pendingTile = CreateTile(context, slot.Children);
            pendingTile.Bind(Visual.IsVisibleProperty, ProvideBinding(context, Path(XamlIlHelpers.aqoy()), Visual.IsVisibleProperty));
            // A dynamic resource is used here, so the border follows later changes to
            // "ToneAmberBrush" instead of being fixed when the row is built.
            pendingTile.Bind(Border.BorderBrushProperty, ProvideResource(context, "ToneAmberBrush", Border.BorderBrushProperty));
            context.PopParent();
            ((ISupportInitialize)pendingTile).EndInit();

            context.PopParent();
            ((ISupportInitialize)slot).EndInit();
            context.PopParent();
            ((ISupportInitialize)row).EndInit();
            return row;
        }

        /// <summary>
        /// The caller must later call PopParent and EndInit for the returned tile, because both are
        /// left open here for the caller's own bindings and children.
        /// </summary>
        private static Border CreateTile(XamlIlContext.Context<WorkflowSetupStartCardView> context, Controls parent)
        {
            var tile = new Border();
            ((ISupportInitialize)tile).BeginInit();
            parent.Add(tile);
            context.PushParent(tile);
            tile.Width = 22.0;
            tile.Height = 22.0;
            tile.CornerRadius = new CornerRadius(6.0, 6.0, 6.0, 6.0);
            tile.BorderThickness = new Thickness(1.0, 1.0, 1.0, 1.0);
            return tile;
        }

        /// <summary>
        /// Each property is chained onto the previous one with an INotifyPropertyChanged accessor,
        /// so for example Path(a, b) binds to b on the value of a and re-evaluates when either
        /// raises a change.
        /// </summary>
        private static CompiledBindingExtension Path(params IPropertyInfo[] properties)
        {
            var builder = new CompiledBindingPathBuilder();
            foreach (var property in properties)
            {
                builder = builder.Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor);
            }
            return new CompiledBindingExtension(builder.Build());
        }

        private static CompiledBindingExtension WithConverter(XamlIlContext.Context<WorkflowSetupStartCardView> context, CompiledBindingExtension extension, string resourceKey, object parameter)
        {
            context.PushParent(extension);
            // A static resource is resolved once, when this call runs, so the converter is fixed
            // at build time.
            var converterResource = new StaticResourceExtension(resourceKey);
            context.ProvideTargetProperty = XamlIlHelpers.aeir();
            // The target property is set only for the lookup and cleared straight afterwards, so
            // no stale target leaks into the next extension.
            object converter = converterResource.ProvideValue(context);
            context.ProvideTargetProperty = null;
            // The cast throws InvalidCastException if the resource found under the key is not an
            // IValueConverter.
            extension.Converter = (IValueConverter)converter;
            // A null parameter leaves ConverterParameter unset, which is how the foreground
            // bindings get the converter's no-parameter result.
            if (parameter != null)
            {
                extension.ConverterParameter = parameter;
            }
            // Popping the extension here keeps the parent stack balanced after the push at the
            // start of this method.
            context.PopParent();
            return extension;
        }

        private static CompiledBinding ProvideBinding(XamlIlContext.Context<WorkflowSetupStartCardView> context, CompiledBindingExtension extension, AvaloniaProperty targetProperty)
        {
            // ProvideValue uses the target property to shape the binding, and resetting it to null
            // afterwards keeps the next call from seeing the wrong target.
            context.ProvideTargetProperty = targetProperty;
            CompiledBinding binding = extension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            return binding;
        }

        private static BindingBase ProvideResource(XamlIlContext.Context<WorkflowSetupStartCardView> context, string resourceKey, AvaloniaProperty targetProperty)
        {
            // Unlike WithConverter's static lookup, this returns a binding that updates when the
            // resource under the key changes.
            var resource = new DynamicResourceExtension(resourceKey);
            context.ProvideTargetProperty = targetProperty;
            BindingBase binding = resource.ProvideValue(context);
            context.ProvideTargetProperty = null;
            return binding;
        }
    }
}
