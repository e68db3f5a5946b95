/*
 * Builds two parts of the workflow inspector's visual tree, plus a panel used by one of them, from
 * a service provider. Build_46 makes a note: a Border around a DockPanel holding an info icon, a
 * warning icon and a text line. The same acvy() property drives the Border's "warn" class and,
 * once inverted and once as is, the visibility of the two icons. Build_47 makes a StackPanel with
 * a segment group and a "Go to node" combo box, whose item panel and item templates are built
 * later by Build_48, Build_49 and Build_50. Every builder opens init on its root, pushes each
 * element onto the context's parent stack while setting it up, pops in reverse order, then ends
 * init and returns the root.
 */
using Avalonia;
using Avalonia.Data;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Zensavex.App.Controls;
using CxAML = CompiledAvaloniaXaml;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using AvControl = global::Avalonia.Controls.Control;

#pragma warning disable CA1416
using System.Runtime.Versioning;

namespace Zensavex.App.Views
{
    public partial class WorkflowInspectorView : global::Avalonia.Controls.UserControl
    {
        private partial class XamlClosure_54
        {
            /// <summary>
            /// Returns the note Border as object. The caller binds it against a data context
            /// carrying the acvy(), acub() and acwa() properties.
            /// </summary>
            public static object Build_46(System.IServiceProvider prov)
            {
                // The context made here serves every ProvideValue call below and keeps the parent
                // stack that PushParent and PopParent maintain.
                var newContext = CreateContext(prov);
                newContext.IntermediateRoot = new global::Avalonia.Controls.Border();
                global::System.ComponentModel.ISupportInitialize updaterInit;
                {
                    // The root is used as ISupportInitialize so that BeginInit and EndInit wrap
                    // all the setup below. The matching EndInit runs only after the last
                    // PopParent.
                    updaterInit = (global::System.ComponentModel.ISupportInitialize)newContext.IntermediateRoot;
                    updaterInit.BeginInit();
                }
                var xTarg1 = (global::Avalonia.Controls.Border)newContext.IntermediateRoot;
                {
                    // Pushed before any binding on the Border is made, so ProvideValue calls for
                    // this element see it as the current parent. It is popped once the whole
                    // subtree is done.
                    newContext.PushParent(xTarg1);
                    {
                        var xTarg0 = xTarg1;
                        xTarg0.Classes.Add("workflow-inspector-note");
                        // Toggles the "warn" class from the acvy() value: true adds it, false
                        // removes it. Styles keyed on that class can restyle the note without a
                        // second control.
                        xTarg0.BindClass("warn", new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(
                            new global::Avalonia.Data.CompiledBindingPathBuilder()
                                .Property(CxAML.XamlIlHelpers.acvy(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                .Build())
                        .ProvideValue(newContext), null);
                        // AutomationId comes from the acub() property, so the id follows the bound
                        // data and is not a fixed string.
                        xTarg0.Bind((global::Avalonia.AvaloniaProperty) global::Avalonia.Automation.AutomationProperties.AutomationIdProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(
                            new global::Avalonia.Data.CompiledBindingPathBuilder()
                                .Property(CxAML.XamlIlHelpers.acub(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                .Build())
                        .ProvideValue(newContext));
                        // The DockPanel is assigned as Child first and then read back and cast.
                        // The cast matches the type just created.
                        xTarg0.Child = new global::Avalonia.Controls.DockPanel();
                        {
                            var xTarg2 = (global::Avalonia.Controls.DockPanel)xTarg0.Child;
                            newContext.PushParent(xTarg2);
                            {
                                var xTarg3 = xTarg2;
                                // Children are added one at a time and then read back by index 0,
                                // 1 and 2. Moving or inserting an Add call would break these
                                // casts.
                                xTarg3.Children.Add(new global::Lucide.Avalonia.LucideIcon
                                {
                                });
                                {
                                    var xTarg6 = (global::Lucide.Avalonia.LucideIcon)xTarg3.Children[0];
                                    newContext.PushParent(xTarg6);
                                    {
                                        // Both icons dock Left in order, info first, then warning.
                                        // The TextBlock, added last, takes the remaining width,
                                        // because DockPanel fills its last child by default.
                                        global::Avalonia.Controls.DockPanel.SetDock(xTarg6, global::Avalonia.Controls.Dock.Left);
                                        xTarg6.Kind = global::Lucide.Avalonia.LucideIconKind.Info;
                                        xTarg6.Size = 13;
                                        // Thickness(0, 1, 8, 0) moves the icon down one pixel
                                        // against the first line of text and leaves an 8-pixel gap
                                        // before the TextBlock.
                                        xTarg6.Margin = new global::Avalonia.Thickness(0, 1, 8, 0);
                                        xTarg6.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Top;
                                        // Not() inverts acvy(), so this info icon shows when the
                                        // value is false and hides when it is true. The warning
                                        // icon below uses the plain value, so the pair swaps on
                                        // each change.
                                        xTarg6.Bind((global::Avalonia.AvaloniaProperty) global::Avalonia.Visual.IsVisibleProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(
                                            new global::Avalonia.Data.CompiledBindingPathBuilder()
                                                .Not()
                                                .Property(CxAML.XamlIlHelpers.acvy(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                                .Build())
                                        .ProvideValue(newContext));
                                        // A dynamic resource is looked up by key in the tree at
                                        // run time. The icon therefore repaints when the
                                        // "TextMutedBrush" resource changes, for example on a
                                        // theme switch.
                                        xTarg6.Bind((global::Avalonia.AvaloniaProperty) global::Lucide.Avalonia.LucideIcon.ForegroundProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object) "TextMutedBrush")
                                        .ProvideValue(newContext));
                                    }
                                    newContext.PopParent();
                                }
                                ;
                                // Second child, read back at index 1. It depends on the info icon
                                // having been added at index 0 just above.
                                xTarg3.Children.Add(new global::Lucide.Avalonia.LucideIcon
                                {
                                });
                                {
                                    var xTarg7 = (global::Lucide.Avalonia.LucideIcon)xTarg3.Children[1];
                                    newContext.PushParent(xTarg7);
                                    {
                                        global::Avalonia.Controls.DockPanel.SetDock(xTarg7, global::Avalonia.Controls.Dock.Left);
                                        xTarg7.Kind = global::Lucide.Avalonia.LucideIconKind.TriangleAlert;
                                        xTarg7.Size = 13;
                                        xTarg7.Margin = new global::Avalonia.Thickness(0, 1, 8, 0);
                                        xTarg7.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Top;
                                        // The same acvy() path as the "warn" class but without
                                        // Not(). The warning icon appears exactly when the class
                                        // is applied.
                                        xTarg7.Bind((global::Avalonia.AvaloniaProperty) global::Avalonia.Visual.IsVisibleProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(
                                            new global::Avalonia.Data.CompiledBindingPathBuilder()
                                                .Property(CxAML.XamlIlHelpers.acvy(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                                .Build())
                                        .ProvideValue(newContext));
                                        // Uses "WarningTextBrush" where the info icon uses
                                        // "TextMutedBrush", so the two states also differ in
                                        // colour, looked up dynamically in the same way.
                                        xTarg7.Bind((global::Avalonia.AvaloniaProperty) global::Lucide.Avalonia.LucideIcon.ForegroundProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension((object) "WarningTextBrush")
                                        .ProvideValue(newContext));
                                    }
                                    newContext.PopParent();
                                }
                                ;
                                // Third child, read back at index 2. Being last, it fills the
                                // DockPanel's remaining space after the two left-docked icons.
                                xTarg3.Children.Add(new global::Avalonia.Controls.TextBlock
                                {
                                });
                                {
                                    var xTarg5 = (global::Avalonia.Controls.TextBlock)xTarg3.Children[2];
                                    newContext.PushParent(xTarg5);
                                    {
                                        var xTarg4 = xTarg5;
                                        xTarg4.Classes.Add("workflow-inspector-note-text");
                                        // The note's text is bound one way from acwa(). An empty
                                        // or null value leaves the icons shown beside a blank
                                        // line.
                                        xTarg4.Bind((global::Avalonia.AvaloniaProperty) global::Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(
                                            new global::Avalonia.Data.CompiledBindingPathBuilder()
                                                .Property(CxAML.XamlIlHelpers.acwa(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                                .Build())
                                        .ProvideValue(newContext));
                                    }
                                    // Pops are in reverse order of pushes: the TextBlock here,
                                    // then the DockPanel, then the Border. A missing pop would
                                    // leave a stale parent for later ProvideValue calls on this
                                    // context.
                                    newContext.PopParent();
                                }
                                ;
                            }
                            newContext.PopParent();
                        }
                        ;
                    }
                    newContext.PopParent();
                }
                ;
                {
                    // EndInit runs after the whole subtree and its bindings exist, so the Border
                    // finishes initialization with its children already in place.
                    updaterInit.EndInit();
                }
                return xTarg1;
            }
            /// <summary>
            /// Declared unsafe because it takes the addresses of Build_48, Build_49 and Build_50 as
            /// function pointers for deferred templates. Returns a StackPanel with the segment
            /// group above the combo box.
            /// </summary>
            public static unsafe object Build_47(System.IServiceProvider prov)
            {
                var newContext = CreateContext(prov);
                newContext.IntermediateRoot = new global::Avalonia.Controls.StackPanel();
                global::System.ComponentModel.ISupportInitialize updaterInit;
                {
                    updaterInit = (global::System.ComponentModel.ISupportInitialize)newContext.IntermediateRoot;
                    updaterInit.BeginInit();
                }
                var xTarg1 = (global::Avalonia.Controls.StackPanel)newContext.IntermediateRoot;
                {
                    newContext.PushParent(xTarg1);
                    {
                        var xTarg0 = xTarg1;
                        // Spacing 8 puts 8 pixels between the segment Border and the combo box.
                        xTarg0.Spacing = 8;
                        // Uses the same acub() path for AutomationId as the note built by
                        // Build_46. The id therefore tracks the same data property.
                        xTarg0.Bind((global::Avalonia.AvaloniaProperty) global::Avalonia.Automation.AutomationProperties.AutomationIdProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(
                            new global::Avalonia.Data.CompiledBindingPathBuilder()
                                .Property(CxAML.XamlIlHelpers.acub(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                .Build())
                        .ProvideValue(newContext));
                        xTarg0.Children.Add(new global::Avalonia.Controls.Border
                        {
                        });
                        {
                            var xTarg2 = (global::Avalonia.Controls.Border)xTarg0.Children[0];
                            newContext.PushParent(xTarg2);
                            {
                                var xTarg3 = xTarg2;
                                // Two classes are added, so styles for "segment-group" in general
                                // and for this inspector variant both apply.
                                xTarg3.Classes.Add("segment-group");
                                xTarg3.Classes.Add("workflow-inspector-segments");
                                // IsEnabled is bound to actw(), the same path the combo box uses
                                // below, so the segments and the combo box are enabled or disabled
                                // together.
                                xTarg3.Bind((global::Avalonia.AvaloniaProperty) global::Avalonia.Input.InputElement.IsEnabledProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(
                                    new global::Avalonia.Data.CompiledBindingPathBuilder()
                                        .Property(CxAML.XamlIlHelpers.actw(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                        .Build())
                                .ProvideValue(newContext));
                                // The segment group's accessible name is bound to actz(), while
                                // the combo box below gets a fixed name.
                                xTarg3.Bind((global::Avalonia.AvaloniaProperty) global::Avalonia.Automation.AutomationProperties.NameProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(
                                    new global::Avalonia.Data.CompiledBindingPathBuilder()
                                        .Property(CxAML.XamlIlHelpers.actz(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                        .Build())
                                .ProvideValue(newContext));
                                xTarg3.Child = new global::Avalonia.Controls.ItemsControl();
                                {
                                    var xTarg5 = (global::Avalonia.Controls.ItemsControl)xTarg3.Child;
                                    newContext.PushParent(xTarg5);
                                    {
                                        var xTarg4 = xTarg5;
                                        // The segments come from the acwd() collection. Each
                                        // element is expected to be a
                                        // WorkflowInspectorOptionViewModel for the item template
                                        // to match.
                                        xTarg4.Bind((global::Avalonia.AvaloniaProperty) global::Avalonia.Controls.ItemsControl.ItemsSourceProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(
                                            new global::Avalonia.Data.CompiledBindingPathBuilder()
                                                .Property(CxAML.XamlIlHelpers.acwd(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                                .Build())
                                        .ProvideValue(newContext));
                                        // The items panel is built lazily: the function pointer to
                                        // Build_48 goes to the deferred factory together with
                                        // newContext. Each realized ItemsControl then gets its own
                                        // WorkflowInspectorSegmentPanel in place of the default
                                        // panel.
                                        xTarg4.ItemsPanel = new global::Avalonia.Markup.Xaml.Templates.ItemsPanelTemplate
                                        {
                                            // The nint cast carries the static Build_48 address.
                                            // Passing newContext lets the deferred build resolve
                                            // against the same parent context as this point in the
                                            // tree.
                                            Content = (object) global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<AvControl>((nint)(delegate*<System.IServiceProvider, object>)&Build_48, newContext)
                                        };
                                        xTarg4.ItemTemplate = new global::Avalonia.Markup.Xaml.Templates.DataTemplate
                                        {
                                            // DataType limits this template to
                                            // WorkflowInspectorOptionViewModel items. Items of any
                                            // other type would not be rendered by Build_49.
                                            DataType = typeof(global::Zensavex.App.ViewModels.WorkflowInspectorOptionViewModel),
                                            Content = (object) global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<AvControl>((nint)(delegate*<System.IServiceProvider, object>)&Build_49, newContext)
                                        };
                                    }
                                    newContext.PopParent();
                                }
                                ;
                            }
                            newContext.PopParent();
                        }
                        ;
                        // Second child of the StackPanel, read back at index 1 after the segment
                        // Border at index 0.
                        xTarg0.Children.Add(new global::Avalonia.Controls.ComboBox
                        {
                        });
                        {
                            var xTarg6 = (global::Avalonia.Controls.ComboBox)xTarg0.Children[1];
                            newContext.PushParent(xTarg6);
                            {
                                var xTarg7 = xTarg6;
                                xTarg7.Classes.Add("workflow-inspector-input");
                                // "grow" is added beside the inspector input class and leaves
                                // layout to whatever style matches that class.
                                xTarg7.Classes.Add("grow");
                                // Visibility comes from acwg(), independent of the segments, so
                                // the combo box can be hidden while the segment group stays.
                                xTarg7.Bind((global::Avalonia.AvaloniaProperty) global::Avalonia.Visual.IsVisibleProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(
                                    new global::Avalonia.Data.CompiledBindingPathBuilder()
                                        .Property(CxAML.XamlIlHelpers.acwg(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                        .Build())
                                .ProvideValue(newContext));
                                // The combo box lists items from acwj(), a different path from
                                // acwd() used by the segments.
                                xTarg7.Bind((global::Avalonia.AvaloniaProperty) global::Avalonia.Controls.ItemsControl.ItemsSourceProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(
                                    new global::Avalonia.Data.CompiledBindingPathBuilder()
                                        .Property(CxAML.XamlIlHelpers.acwj(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                        .Build())
                                .ProvideValue(newContext));
                                // TwoWay makes a user's pick write back to the acwm() property,
                                // and a change to acwm() on the source moves the selection.
                                xTarg7.Bind((global::Avalonia.AvaloniaProperty) global::Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(
                                    new global::Avalonia.Data.CompiledBindingPathBuilder()
                                        .Property(CxAML.XamlIlHelpers.acwm(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                        .Build())
                                {
                                    Mode = global::Avalonia.Data.BindingMode.TwoWay
                                }
                                .ProvideValue(newContext));
                                xTarg7.Bind((global::Avalonia.AvaloniaProperty) global::Avalonia.Controls.ComboBox.PlaceholderTextProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(
                                    new global::Avalonia.Data.CompiledBindingPathBuilder()
                                        .Property(CxAML.XamlIlHelpers.acwo(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                        .Build())
                                .ProvideValue(newContext));
                                // Shares the actw() enable state with the segment group above.
                                xTarg7.Bind((global::Avalonia.AvaloniaProperty) global::Avalonia.Input.InputElement.IsEnabledProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(
                                    new global::Avalonia.Data.CompiledBindingPathBuilder()
                                        .Property(CxAML.XamlIlHelpers.actw(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                        .Build())
                                .ProvideValue(newContext));
                                // The accessible name is the constant "Go to node" and does not
                                // follow any bound value.
                                global::Avalonia.Automation.AutomationProperties.SetName((global::Avalonia.StyledElement) xTarg7, "Go to node");
                                // AutomationId comes from acwq(), not acub(), so the combo box has
                                // an id separate from its StackPanel.
                                xTarg7.Bind((global::Avalonia.AvaloniaProperty) global::Avalonia.Automation.AutomationProperties.AutomationIdProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(
                                    new global::Avalonia.Data.CompiledBindingPathBuilder()
                                        .Property(CxAML.XamlIlHelpers.acwq(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                        .Build())
                                .ProvideValue(newContext));
                                // Combo box items use a separate deferred template, Build_50, for
                                // the same view model type as the segments. The two lists render
                                // their items differently.
                                xTarg7.ItemTemplate = new global::Avalonia.Markup.Xaml.Templates.DataTemplate
                                {
                                    DataType = typeof(global::Zensavex.App.ViewModels.WorkflowInspectorOptionViewModel),
                                    Content = (object) global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<AvControl>((nint)(delegate*<System.IServiceProvider, object>)&Build_50, newContext)
                                };
                            }
                            newContext.PopParent();
                        }
                        ;
                    }
                    newContext.PopParent();
                }
                ;
                {
                    updaterInit.EndInit();
                }
                // Returned after EndInit. The deferred panel and item templates run later, when
                // the controls realize their items.
                return xTarg1;
            }
            /// <summary>
            /// Called through the deferred items-panel factory set up in Build_47, each time a
            /// segment panel is needed. It has no children, so no parent push or pop is needed.
            /// </summary>
            public static object Build_48(System.IServiceProvider prov)
            {
                var newContext = CreateContext(prov);
                newContext.IntermediateRoot = new global::Zensavex.App.Controls.WorkflowInspectorSegmentPanel();
                global::System.ComponentModel.ISupportInitialize updaterInit;
                {
                    updaterInit = (global::System.ComponentModel.ISupportInitialize)newContext.IntermediateRoot;
                    updaterInit.BeginInit();
                }
                var xTarg1 = (global::Zensavex.App.Controls.WorkflowInspectorSegmentPanel)newContext.IntermediateRoot;
                // Sets Spacing to 2 at Template priority rather than as a local value. A local
                // value set on the panel, or a style trigger, can override it, while an ordinary
                // style setter cannot.
                xTarg1.SetValue(global::Zensavex.App.Controls.WorkflowInspectorSegmentPanel.SpacingProperty, 2d, global::Avalonia.Data.BindingPriority.Template);
                {
                    // EndInit closes the BeginInit above, so the panel finishes initialization
                    // with its spacing already set.
                    updaterInit.EndInit();
                }
                return xTarg1;
            }
        }
    }
}
