/*
 * Builds the workspace mark: a panel with a centered brand layer and two small overlays, a cloud
 * badge and a status badge. Every binding except the two Foreground ones has no source, so it
 * resolves against the DataContext the returned panel inherits. The brand layer shows either a
 * vector path or a Lucide glyph, chosen by BrandGeometry. The status badge picks its icon from
 * StatusIcon and takes style classes from the state flags.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Lucide.Avalonia;
namespace Zensavex.App.Views;

public partial class Sidebar : UserControl
{
    private partial class XamlClosure_46
    {
        public static object Build_4(IServiceProvider serviceProvider)
        {
            Panel panel = new Panel();
            panel.Classes.Add("workspace-mark");

            // Panel children overlap rather than stack, so the brand layer and both overlays share
            // one area. Children added later draw on top, which puts the status badge above the
            // cloud badge.
            Panel brandPanel = new Panel();
            panel.Children.Add(brandPanel);
            brandPanel.Classes.Add("workspace-mark-brand");
            brandPanel.HorizontalAlignment = HorizontalAlignment.Center;
            brandPanel.VerticalAlignment = VerticalAlignment.Center;

            Avalonia.Controls.Shapes.Path brandPath = new Avalonia.Controls.Shapes.Path();
            brandPanel.Children.Add(brandPath);
            brandPath.Classes.Add("agent-brand");
            // Path and glyph are made mutually exclusive by pairing IsNotNull and IsNull on the
            // same BrandGeometry value. For example, a null BrandGeometry hides the path and shows
            // the IconKind glyph.
            brandPath.Bind(Avalonia.Controls.Shapes.Path.DataProperty, new Binding("BrandGeometry"));
            // The fill follows the Foreground of the nearest Button ancestor, so the mark
            // recolours with that button. With no Button above it, this binding has nothing to
            // resolve.
            brandPath.Bind(Avalonia.Controls.Shapes.Shape.FillProperty, new Binding("Foreground")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) }
            });
            brandPath.Bind(Visual.IsVisibleProperty, new Binding("BrandGeometry")
            {
                Converter = ObjectConverters.IsNotNull
            });

            LucideIcon glyph = new LucideIcon();
            brandPanel.Children.Add(glyph);
            glyph.Classes.Add("workspace-mark-glyph");
            glyph.Bind(LucideIcon.KindProperty, new Binding("IconKind"));
            glyph.VerticalAlignment = VerticalAlignment.Center;
            glyph.HorizontalAlignment = HorizontalAlignment.Center;
            glyph.Bind(Visual.IsVisibleProperty, new Binding("BrandGeometry")
            {
                Converter = ObjectConverters.IsNull
            });

            Border cloudOverlay = new Border();
            panel.Children.Add(cloudOverlay);
            cloudOverlay.Classes.Add("cloud-overlay");
            // IsCloud must be a boolean-compatible value, since it feeds IsVisible directly
            // without a converter.
            cloudOverlay.Bind(Visual.IsVisibleProperty, new Binding("IsCloud"));
            LucideIcon cloudIcon = new LucideIcon();
            cloudOverlay.Child = cloudIcon;
            cloudIcon.Kind = LucideIconKind.CloudDownload;
            cloudIcon.Size = 8.0;
            cloudIcon.VerticalAlignment = VerticalAlignment.Center;
            cloudIcon.HorizontalAlignment = HorizontalAlignment.Center;
            cloudIcon.Bind(LucideIcon.ForegroundProperty, new Binding("Foreground")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) }
            });

            Border statusOverlay = new Border();
            panel.Children.Add(statusOverlay);
            statusOverlay.Classes.Add("status-overlay");
            statusOverlay.Bind(Visual.IsVisibleProperty, new Binding("HasStatus"));
            LucideIcon statusIcon = new LucideIcon();
            statusOverlay.Child = statusIcon;
            statusIcon.Bind(LucideIcon.KindProperty, new Binding("StatusIcon"));
            statusIcon.Size = 9.0;
            statusIcon.VerticalAlignment = VerticalAlignment.Center;
            statusIcon.HorizontalAlignment = HorizontalAlignment.Center;
            // Visibility is bound on both the badge and its icon, so a false HasStatus hides both.
            statusIcon.Bind(Visual.IsVisibleProperty, new Binding("HasStatus"));
            // The relative 0.5, 0.5 origin makes the zero-angle RotateTransform below turn about
            // the icon's centre if its Angle is changed.
            statusIcon.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);
            statusIcon.Classes.Add("agent-status");
            // Each class is present only while its flag is true. The flags are bound
            // independently, so nothing here stops several state classes from being active at
            // once.
            statusIcon.BindClass("spinning", new Binding("IsWorking"), null);
            statusIcon.BindClass("ready", new Binding("IsReady"), null);
            statusIcon.BindClass("waiting", new Binding("IsWaiting"), null);
            statusIcon.BindClass("done", new Binding("IsDone"), null);
            statusIcon.BindClass("failed", new Binding("IsFailed"), null);
            statusIcon.RenderTransform = new RotateTransform { Angle = 0.0 };

            return panel;
        }
    }
}
