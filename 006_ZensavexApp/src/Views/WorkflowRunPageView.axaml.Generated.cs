/*
 * Builds the whole interface of a WorkflowRunPageView onto an existing instance: it adds two
 * deferred resources and twelve class-based styles to the root, then nests a card Border and a
 * DockPanel of header, status rows and a content area, binding their properties to the data
 * context through compiled bindings. Construction runs strictly top-down. Each element is created,
 * attached, pushed onto the context's parent stack while markup extensions resolve against it, and
 * popped once its children are in place. Named elements go into one name scope, which is attached
 * to the root and completed as the last step. A single value read through adsk drives the diagram
 * toggle, hides the stage list and shows the diagram panel, so the two views swap in the same
 * area.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Media.Immutable;
using Avalonia.Layout;
using Avalonia.Platform;
using Avalonia.Automation;
using Avalonia.Themes.Fluent;
using global::Zensavex.App.Views;
using global::Zensavex.App.ViewModels;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media.Transformation;
using AvaloniaEdit;
using AvaloniaEdit.TextMate;
using Avalonia.Controls.ApplicationLifetimes;
using Lucide.Avalonia;
using System;
using Avalonia.Metadata;
using Avalonia.Data.Converters;
#pragma warning disable 1584,1573,1580,1581,1595,436
namespace Zensavex.App.Views
{
    public partial class WorkflowRunPageView : global::Avalonia.Controls.UserControl
    {
        /// <summary>
        /// PopulateXaml fills the root it is given rather than creating one. That view becomes the
        /// root object, the intermediate root, the implicit root and the first parent pushed, and
        /// everything built below ends up under it. The method is unsafe because it takes the
        /// addresses of static Build methods as function pointers for the deferred factories. The
        /// sp provider is handed to the context, and through it reaches every markup extension
        /// resolved below.
        /// </summary>
        private static unsafe void PopulateXaml(global::System.IServiceProvider sp, global::Zensavex.App.Views.WorkflowRunPageView root)
        {
            // Every ProvideValue call below receives this context as its service provider, and
            // StaticResource lookups walk its parent stack, so it must exist before the first
            // resource, style or element is made. The object array and the avares URI are
            // literals, so every call builds the same kind of context for the same markup.
            var context = new CompiledAvaloniaXaml.XamlIlContext.Context<Zensavex.App.Views.WorkflowRunPageView>(sp, new object[]{(object)(global::CompiledAvaloniaXaml.boa.brp.Singleton)}, "avares://Zensavex/Views/WorkflowRunPageView.axaml");
            // RootObject and IntermediateRoot both point at the passed-in view. Any extension that
            // asks the context for the root of the tree therefore gets this control and not one of
            // the elements nested inside it.
            context.RootObject = root;
            context.IntermediateRoot = root;
            var __that = root;
            // __that, __special and __implicitRoot are three names for the same root object. Each
            // is used at a different step: initialisation, parent pushing and name-scope
            // attachment.
            var __special = root;
            var __implicitRoot = root;
            ((global::System.ComponentModel.ISupportInitialize)(__special)).BeginInit();
            // The root is pushed first and popped last, so it stays at the bottom of the parent
            // stack for the whole method. StaticResource lookups search upward through the pushed
            // parents, so they always reach the root's own Resources, where Tone is registered.
            context.PushParent(__special);
            var __special2 = __special;
            // Reserves room for the current count plus 2, the exact number of AddDeferred calls
            // that follow, so the dictionary does not resize between them. The pattern test skips
            // this step when Resources is not a ResourceDictionary.
            if(__special2.Resources is global::Avalonia.Controls.ResourceDictionary __dict){ __dict.EnsureCapacity((__dict.Count + 2)); }
            ((global::Avalonia.Controls.ResourceDictionary)__special2.Resources).AddDeferred((object)"Tone",global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_57.Build_1, context));
            ((global::Avalonia.Controls.ResourceDictionary)__special2.Resources).AddDeferred((object)"NodeBrush",global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_57.Build_2, context));
            // Tone and NodeBrush now exist only as deferred entries. Their factories in
            // XamlClosure_57 run when a key is first looked up, not here. Tone must keep that
            // exact key, because the converters on the phase badge further down resolve it by
            // name.
            var __special3 = __special2;
            // All twelve styles are appended to the root's Styles in this order, and the order
            // matters. When two styles match the same element and set the same property, the one
            // added later wins. The run-stage.current and run-origin.agent styles rely on this to
            // override their base styles.
            var __special4 = __special3.Styles;
            var __generated0 = new global::Avalonia.Styling.Style();
            // The style is pushed as a parent while its setters are built, because three of those
            // setters resolve markup extensions that read the parent stack. It is popped only
            // after its last setter has been added.
            context.PushParent(__generated0);
            // Matches Border elements that carry the run-stage class. No element built by this
            // method adds that class itself, so these setters take effect only on borders given
            // the class elsewhere.
            __generated0.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType<global::Avalonia.Controls.Border>((global::Avalonia.Styling.Selector?)null), "run-stage");
            var __special5 = __generated0;
            var __special6 = __special5;
            var __generated1 = new global::Avalonia.Styling.Setter();
            // Each setter that needs an extension is pushed as well, so the extension's chain of
            // parents runs setter, then style, then root.
            context.PushParent(__generated1);
            __generated1.Property = global::Avalonia.Controls.Border.BackgroundProperty;
            var __special7 = __generated1;
            // A DynamicResource yields a resource binding rather than a brush, so the setter's
            // value keeps tracking SurfaceBrush. If that resource is replaced, matching borders
            // repaint without being restyled.
            var __static_0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("SurfaceBrush");
            var __special8 = context;
            // ProvideTargetProperty is set just before ProvideValue and cleared right after it.
            // The extension thus knows its target for this one call, and no later extension sees a
            // stale target. Every extension call below follows the same set, call, clear order;
            // inside style setters the target comes from vfw.
            context.ProvideTargetProperty = CompiledAvaloniaXaml.XamlIlHelpers.vfw();
            var value_outarg = __static_0.ProvideValue(__special8);
            context.ProvideTargetProperty = null;
            var value = value_outarg;
            __special7.Value = value;
            context.PopParent();
            // The setter is added to the style only after its value is complete and its parent
            // entry has been popped, which keeps each push matched by one pop.
            __special6.Add((global::Avalonia.Styling.SetterBase)__generated1);
            var __special9 = __special6;
            var __generated2 = new global::Avalonia.Styling.Setter();
            context.PushParent(__generated2);
            __generated2.Property = global::Avalonia.Controls.Border.BorderBrushProperty;
            var __special10 = __generated2;
            // CardBorderBrush is the default outline of a run-stage border. The run-stage.current
            // style, added later, replaces it with AccentBrush on the same element.
            var __static_1 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("CardBorderBrush");
            var __special11 = context;
            context.ProvideTargetProperty = CompiledAvaloniaXaml.XamlIlHelpers.vfw();
            var value_outarg_2 = __static_1.ProvideValue(__special11);
            context.ProvideTargetProperty = null;
            var value_2 = value_outarg_2;
            __special10.Value = value_2;
            context.PopParent();
            __special9.Add((global::Avalonia.Styling.SetterBase)__generated2);
            var __special12 = __special6;
            var __generated3 = new global::Avalonia.Styling.Setter();
            __generated3.Property = global::Avalonia.Controls.Border.BorderThicknessProperty;
            // A literal uniform thickness of 1 needs no extension, so this setter is neither
            // pushed nor resolved through the context.
            __generated3.Value = new global::Avalonia.Thickness(1.0,1.0,1.0,1.0);
            __special12.Add((global::Avalonia.Styling.SetterBase)__generated3);
            var __special13 = __special6;
            var __generated4 = new global::Avalonia.Styling.Setter();
            context.PushParent(__generated4);
            __generated4.Property = global::Avalonia.Controls.Border.CornerRadiusProperty;
            var __special14 = __generated4;
            // Unlike the DynamicResource setters before it, StaticResource resolves RadiusCard
            // during this ProvideValue call by searching the pushed parents upward. That is why
            // the setter and the style were pushed first. The run-stage-header buttons use the
            // same key, so a card and its header share one corner radius.
            var __static_2 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("RadiusCard");
            var __special15 = context;
            context.ProvideTargetProperty = CompiledAvaloniaXaml.XamlIlHelpers.vfw();
            var value_outarg_3 = __static_2.ProvideValue(__special15);
            context.ProvideTargetProperty = null;
            var value_3 = value_outarg_3;
            __special14.Value = value_3;
            context.PopParent();
            __special13.Add((global::Avalonia.Styling.SetterBase)__generated4);
            var __special16 = __special6;
            var __generated5 = new global::Avalonia.Styling.Setter();
            __generated5.Property = global::Avalonia.Layout.Layoutable.MarginProperty;
            // Only the bottom margin is set, so stacked stage cards are 8 apart. The last card
            // also carries 8 below it, which adds to the stage list's own bottom margin of 12 for
            // a gap of 20 after the final card.
            __generated5.Value = new global::Avalonia.Thickness(0.0,0.0,0.0,8.0);
            __special16.Add((global::Avalonia.Styling.SetterBase)__generated5);
            context.PopParent();
            // The style is appended only after its selector and all five setters are set and its
            // parent entry is popped. The next style starts with a fresh push.
            __special4.Add((global::Avalonia.Styling.IStyle)__generated0);
            var __special17 = __special3.Styles;
            var __generated6 = new global::Avalonia.Styling.Style();
            context.PushParent(__generated6);
            // Matches a Border that has both run-stage and current. This style overrides only
            // BorderBrush, with AccentBrush; background, thickness, corner radius and margin still
            // come from the plain run-stage style. Because it is added later, its BorderBrush wins
            // over CardBorderBrush.
            __generated6.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType<global::Avalonia.Controls.Border>((global::Avalonia.Styling.Selector?)null), "run-stage"), "current");
            var __special18 = __generated6;
            var __special19 = __special18;
            var __generated7 = new global::Avalonia.Styling.Setter();
            context.PushParent(__generated7);
            __generated7.Property = global::Avalonia.Controls.Border.BorderBrushProperty;
            var __special20 = __generated7;
            // AccentBrush is also used for the alert icon in the now strip, so the current stage
            // card and that strip share one accent colour.
            var __static_3 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("AccentBrush");
            var __special21 = context;
            context.ProvideTargetProperty = CompiledAvaloniaXaml.XamlIlHelpers.vfw();
            var value_outarg_4 = __static_3.ProvideValue(__special21);
            context.ProvideTargetProperty = null;
            var value_4 = value_outarg_4;
            __special20.Value = value_4;
            context.PopParent();
            __special19.Add((global::Avalonia.Styling.SetterBase)__generated7);
            context.PopParent();
            __special17.Add((global::Avalonia.Styling.IStyle)__generated6);
            var __special22 = __special3.Styles;
            // This style is never pushed as a parent. Its only setter holds a literal brush, so
            // nothing inside it reads the parent stack.
            var __generated8 = new global::Avalonia.Styling.Style();
            // Matches borders that have both run-stage and other, and replaces only the
            // Background. The value is a fixed immutable brush made from a packed colour literal,
            // not a resource, so it does not follow resource changes the way SurfaceBrush does.
            __generated8.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType<global::Avalonia.Controls.Border>((global::Avalonia.Styling.Selector?)null), "run-stage"), "other");
            var __special23 = __generated8;
            var __generated9 = new global::Avalonia.Styling.Setter();
            __generated9.Property = global::Avalonia.Controls.Border.BackgroundProperty;
            __generated9.Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215u);
            __special23.Add((global::Avalonia.Styling.SetterBase)__generated9);
            __special22.Add((global::Avalonia.Styling.IStyle)__generated8);
            var __special24 = __special3.Styles;
            var __generated10 = new global::Avalonia.Styling.Style();
            context.PushParent(__generated10);
            // Styles Button elements with the run-stage-header class as full-width clickable rows.
            // Each gets the same literal background as the other style, no border, padding of 10
            // by 9, full-width stretching with stretched content, RadiusCard corners and a hand
            // cursor.
            __generated10.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType<global::Avalonia.Controls.Button>((global::Avalonia.Styling.Selector?)null), "run-stage-header");
            var __special25 = __generated10;
            var __special26 = __special25;
            var __generated11 = new global::Avalonia.Styling.Setter();
            __generated11.Property = global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty;
            // The same packed literal as the run-stage.other background, so a header button and a
            // border with the other class paint the same fixed colour.
            __generated11.Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(16777215u);
            __special26.Add((global::Avalonia.Styling.SetterBase)__generated11);
            var __special27 = __special26;
            var __generated12 = new global::Avalonia.Styling.Setter();
            __generated12.Property = global::Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty;
            // Zero border thickness removes the button's frame, so only background and padding
            // outline the header.
            __generated12.Value = new global::Avalonia.Thickness(0.0,0.0,0.0,0.0);
            __special27.Add((global::Avalonia.Styling.SetterBase)__generated12);
            var __special28 = __special26;
            var __generated13 = new global::Avalonia.Styling.Setter();
            __generated13.Property = global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty;
            // Thickness takes left, top, right and bottom. Content sits 10 in from each side and 9
            // from the top and bottom, so a content row 14 high gives a header 32 high.
            __generated13.Value = new global::Avalonia.Thickness(10.0,9.0,10.0,9.0);
            __special28.Add((global::Avalonia.Styling.SetterBase)__generated13);
            var __special29 = __special26;
            var __generated14 = new global::Avalonia.Styling.Setter();
            __generated14.Property = global::Avalonia.Layout.Layoutable.HorizontalAlignmentProperty;
            // Stretch makes the button fill the width offered by its container.
            __generated14.Value = global::Avalonia.Layout.HorizontalAlignment.Stretch;
            __special29.Add((global::Avalonia.Styling.SetterBase)__generated14);
            var __special30 = __special26;
            var __generated15 = new global::Avalonia.Styling.Setter();
            // Stretched content spans the whole row instead of taking the button's default content
            // alignment.
            __generated15.Property = global::Avalonia.Controls.ContentControl.HorizontalContentAlignmentProperty;
            __generated15.Value = global::Avalonia.Layout.HorizontalAlignment.Stretch;
            __special30.Add((global::Avalonia.Styling.SetterBase)__generated15);
            var __special31 = __special26;
            var __generated16 = new global::Avalonia.Styling.Setter();
            context.PushParent(__generated16);
            // RadiusCard is looked up a second time here, for TemplatedControl's own CornerRadius
            // property, because this style targets a Button and not a Border.
            __generated16.Property = global::Avalonia.Controls.Primitives.TemplatedControl.CornerRadiusProperty;
            var __special32 = __generated16;
            var __static_4 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("RadiusCard");
            var __special33 = context;
            context.ProvideTargetProperty = CompiledAvaloniaXaml.XamlIlHelpers.vfw();
            var value_outarg_5 = __static_4.ProvideValue(__special33);
            context.ProvideTargetProperty = null;
            var value_5 = value_outarg_5;
            __special32.Value = value_5;
            context.PopParent();
            __special31.Add((global::Avalonia.Styling.SetterBase)__generated16);
            var __special34 = __special26;
            var __generated17 = new global::Avalonia.Styling.Setter();
            __generated17.Property = global::Avalonia.Input.InputElement.CursorProperty;
            __generated17.Value = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Hand);
            __special34.Add((global::Avalonia.Styling.SetterBase)__generated17);
            context.PopParent();
            __special24.Add((global::Avalonia.Styling.IStyle)__generated10);
            var __special35 = __special3.Styles;
            var __generated18 = new global::Avalonia.Styling.Style();
            context.PushParent(__generated18);
            // Matches the ContentPresenter inside the template of a run-stage-header Button while
            // it is hovered. Avalonia matches the pointerover pseudo-class through this
            // colon-prefixed class name, and Template() steps into the button's control template.
            // The hover brush therefore lands on the presenter, and the Button's own Background
            // setter above stays in force.
            __generated18.Selector = global::Avalonia.Styling.Selectors.OfType<global::Avalonia.Controls.Presenters.ContentPresenter>(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType<global::Avalonia.Controls.Button>((global::Avalonia.Styling.Selector?)null), "run-stage-header"), ":pointerover").Template());
            var __special36 = __generated18;
            var __special37 = __special36;
            var __generated19 = new global::Avalonia.Styling.Setter();
            context.PushParent(__generated19);
            __generated19.Property = global::Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty;
            var __special38 = __generated19;
            // HoverRowSoftBrush is dynamic like the other theme brushes, so the hover tint follows
            // resource changes.
            var __static_5 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("HoverRowSoftBrush");
            var __special39 = context;
            context.ProvideTargetProperty = CompiledAvaloniaXaml.XamlIlHelpers.vfw();
            var value_outarg_6 = __static_5.ProvideValue(__special39);
            context.ProvideTargetProperty = null;
            var value_6 = value_outarg_6;
            __special38.Value = value_6;
            context.PopParent();
            __special37.Add((global::Avalonia.Styling.SetterBase)__generated19);
            context.PopParent();
            __special35.Add((global::Avalonia.Styling.IStyle)__generated18);
            var __special40 = __special3.Styles;
            var __generated20 = new global::Avalonia.Styling.Style();
            // Gives run-tile borders a fixed 26 by 26 square with corner radius 7, a border of 1
            // on every side, and vertical centring. This style sets no background or border brush.
            // The 26 matches the height of the run-chip buttons and of the diagram toggle.
            __generated20.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType<global::Avalonia.Controls.Border>((global::Avalonia.Styling.Selector?)null), "run-tile");
            var __special41 = __generated20;
            var __special42 = __special41;
            var __generated21 = new global::Avalonia.Styling.Setter();
            __generated21.Property = global::Avalonia.Layout.Layoutable.WidthProperty;
            __generated21.Value = 26.0;
            __special42.Add((global::Avalonia.Styling.SetterBase)__generated21);
            var __special43 = __special42;
            var __generated22 = new global::Avalonia.Styling.Setter();
            __generated22.Property = global::Avalonia.Layout.Layoutable.HeightProperty;
            __generated22.Value = 26.0;
            __special43.Add((global::Avalonia.Styling.SetterBase)__generated22);
            var __special44 = __special42;
            var __generated23 = new global::Avalonia.Styling.Setter();
            __generated23.Property = global::Avalonia.Controls.Border.CornerRadiusProperty;
            // A radius of 7 on a 26 square rounds each corner by just over a quarter of the side.
            __generated23.Value = new global::Avalonia.CornerRadius(7.0,7.0,7.0,7.0);
            __special44.Add((global::Avalonia.Styling.SetterBase)__generated23);
            var __special45 = __special42;
            var __generated24 = new global::Avalonia.Styling.Setter();
            __generated24.Property = global::Avalonia.Controls.Border.BorderThicknessProperty;
            __generated24.Value = new global::Avalonia.Thickness(1.0,1.0,1.0,1.0);
            __special45.Add((global::Avalonia.Styling.SetterBase)__generated24);
            var __special46 = __special42;
            var __generated25 = new global::Avalonia.Styling.Setter();
            __generated25.Property = global::Avalonia.Layout.Layoutable.VerticalAlignmentProperty;
            __generated25.Value = global::Avalonia.Layout.VerticalAlignment.Center;
            __special46.Add((global::Avalonia.Styling.SetterBase)__generated25);
            __special40.Add((global::Avalonia.Styling.IStyle)__generated20);
            var __special47 = __special3.Styles;
            var __generated26 = new global::Avalonia.Styling.Style();
            // Styles run-badge borders: corner radius 5, padding of 5 on the left and right with
            // none above or below, a border of 1, and vertical centring. The phase badge in the
            // header is such a border, and its brushes are bound on that element rather than set
            // by this style.
            __generated26.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType<global::Avalonia.Controls.Border>((global::Avalonia.Styling.Selector?)null), "run-badge");
            var __special48 = __generated26;
            var __special49 = __special48;
            var __generated27 = new global::Avalonia.Styling.Setter();
            __generated27.Property = global::Avalonia.Controls.Border.CornerRadiusProperty;
            __generated27.Value = new global::Avalonia.CornerRadius(5.0,5.0,5.0,5.0);
            __special49.Add((global::Avalonia.Styling.SetterBase)__generated27);
            var __special50 = __special48;
            var __generated28 = new global::Avalonia.Styling.Setter();
            __generated28.Property = global::Avalonia.Controls.Decorator.PaddingProperty;
            // Vertical padding is 0, so the badge's height comes only from its text line and its
            // border.
            __generated28.Value = new global::Avalonia.Thickness(5.0,0.0,5.0,0.0);
            __special50.Add((global::Avalonia.Styling.SetterBase)__generated28);
            var __special51 = __special48;
            var __generated29 = new global::Avalonia.Styling.Setter();
            __generated29.Property = global::Avalonia.Controls.Border.BorderThicknessProperty;
            __generated29.Value = new global::Avalonia.Thickness(1.0,1.0,1.0,1.0);
            __special51.Add((global::Avalonia.Styling.SetterBase)__generated29);
            var __special52 = __special48;
            var __generated30 = new global::Avalonia.Styling.Setter();
            __generated30.Property = global::Avalonia.Layout.Layoutable.VerticalAlignmentProperty;
            __generated30.Value = global::Avalonia.Layout.VerticalAlignment.Center;
            __special52.Add((global::Avalonia.Styling.SetterBase)__generated30);
            __special47.Add((global::Avalonia.Styling.IStyle)__generated26);
            var __special53 = __special3.Styles;
            var __generated31 = new global::Avalonia.Styling.Style();
            // The child selector matches only a TextBlock that is a direct child of a run-badge
            // Border, not one nested deeper. The phase badge's TextBlock is assigned as that
            // border's Child, so it takes size 10, bold weight, line height 15 and ellipsis
            // trimming from this style.
            __generated31.Selector = global::Avalonia.Styling.Selectors.OfType<global::Avalonia.Controls.TextBlock>(global::Avalonia.Styling.Selectors.Child(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType<global::Avalonia.Controls.Border>((global::Avalonia.Styling.Selector?)null), "run-badge")));
            var __special54 = __generated31;
            var __special55 = __special54;
            var __generated32 = new global::Avalonia.Styling.Setter();
            __generated32.Property = global::Avalonia.Controls.TextBlock.FontSizeProperty;
            __generated32.Value = 10.0;
            __special55.Add((global::Avalonia.Styling.SetterBase)__generated32);
            var __special56 = __special54;
            var __generated33 = new global::Avalonia.Styling.Setter();
            __generated33.Property = global::Avalonia.Controls.TextBlock.FontWeightProperty;
            __generated33.Value = global::Avalonia.Media.FontWeight.Bold;
            __special56.Add((global::Avalonia.Styling.SetterBase)__generated33);
            var __special57 = __special54;
            var __generated34 = new global::Avalonia.Styling.Setter();
            __generated34.Property = global::Avalonia.Controls.TextBlock.LineHeightProperty;
            __generated34.Value = 15.0;
            __special57.Add((global::Avalonia.Styling.SetterBase)__generated34);
            var __special58 = __special54;
            var __generated35 = new global::Avalonia.Styling.Setter();
            __generated35.Property = global::Avalonia.Controls.TextBlock.TextTrimmingProperty;
            // CharacterEllipsis cuts overlong badge text with an ellipsis instead of letting the
            // text run past the width the badge is given.
            __generated35.Value = global::Avalonia.Media.TextTrimming.CharacterEllipsis;
            __special58.Add((global::Avalonia.Styling.SetterBase)__generated35);
            __special53.Add((global::Avalonia.Styling.IStyle)__generated31);
            var __special59 = __special3.Styles;
            var __generated36 = new global::Avalonia.Styling.Style();
            context.PushParent(__generated36);
            // Styles run-origin borders with a smaller corner radius of 4, padding of 4 at the
            // sides, top alignment with a top margin of 1, and BadgeSurfaceBrush as the fill. The
            // style is pushed as a parent because that fill is a DynamicResource.
            __generated36.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType<global::Avalonia.Controls.Border>((global::Avalonia.Styling.Selector?)null), "run-origin");
            var __special60 = __generated36;
            var __special61 = __special60;
            var __generated37 = new global::Avalonia.Styling.Setter();
            __generated37.Property = global::Avalonia.Controls.Border.CornerRadiusProperty;
            __generated37.Value = new global::Avalonia.CornerRadius(4.0,4.0,4.0,4.0);
            __special61.Add((global::Avalonia.Styling.SetterBase)__generated37);
            var __special62 = __special60;
            var __generated38 = new global::Avalonia.Styling.Setter();
            __generated38.Property = global::Avalonia.Controls.Decorator.PaddingProperty;
            __generated38.Value = new global::Avalonia.Thickness(4.0,0.0,4.0,0.0);
            __special62.Add((global::Avalonia.Styling.SetterBase)__generated38);
            var __special63 = __special60;
            var __generated39 = new global::Avalonia.Styling.Setter();
            __generated39.Property = global::Avalonia.Layout.Layoutable.VerticalAlignmentProperty;
            __generated39.Value = global::Avalonia.Layout.VerticalAlignment.Top;
            __special63.Add((global::Avalonia.Styling.SetterBase)__generated39);
            var __special64 = __special60;
            var __generated40 = new global::Avalonia.Styling.Setter();
            __generated40.Property = global::Avalonia.Layout.Layoutable.MarginProperty;
            // Together with Top alignment, the top margin of 1 places the origin tag one unit
            // below the top of its row.
            __generated40.Value = new global::Avalonia.Thickness(0.0,1.0,0.0,0.0);
            __special64.Add((global::Avalonia.Styling.SetterBase)__generated40);
            var __special65 = __special60;
            var __generated41 = new global::Avalonia.Styling.Setter();
            context.PushParent(__generated41);
            __generated41.Property = global::Avalonia.Controls.Border.BackgroundProperty;
            var __special66 = __generated41;
            var __static_6 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("BadgeSurfaceBrush");
            var __special67 = context;
            context.ProvideTargetProperty = CompiledAvaloniaXaml.XamlIlHelpers.vfw();
            var value_outarg_7 = __static_6.ProvideValue(__special67);
            context.ProvideTargetProperty = null;
            var value_7 = value_outarg_7;
            __special66.Value = value_7;
            context.PopParent();
            __special65.Add((global::Avalonia.Styling.SetterBase)__generated41);
            context.PopParent();
            __special59.Add((global::Avalonia.Styling.IStyle)__generated36);
            var __special68 = __special3.Styles;
            var __generated42 = new global::Avalonia.Styling.Style();
            context.PushParent(__generated42);
            // Text directly inside a run-origin border is 9.5 in size, bold and in TextDimBrush.
            // This is the base colour that the agent variant below overrides.
            __generated42.Selector = global::Avalonia.Styling.Selectors.OfType<global::Avalonia.Controls.TextBlock>(global::Avalonia.Styling.Selectors.Child(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType<global::Avalonia.Controls.Border>((global::Avalonia.Styling.Selector?)null), "run-origin")));
            var __special69 = __generated42;
            var __special70 = __special69;
            var __generated43 = new global::Avalonia.Styling.Setter();
            __generated43.Property = global::Avalonia.Controls.TextBlock.FontSizeProperty;
            __generated43.Value = 9.5;
            __special70.Add((global::Avalonia.Styling.SetterBase)__generated43);
            var __special71 = __special69;
            var __generated44 = new global::Avalonia.Styling.Setter();
            __generated44.Property = global::Avalonia.Controls.TextBlock.FontWeightProperty;
            __generated44.Value = global::Avalonia.Media.FontWeight.Bold;
            __special71.Add((global::Avalonia.Styling.SetterBase)__generated44);
            var __special72 = __special69;
            var __generated45 = new global::Avalonia.Styling.Setter();
            context.PushParent(__generated45);
            __generated45.Property = global::Avalonia.Controls.TextBlock.ForegroundProperty;
            var __special73 = __generated45;
            var __static_7 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextDimBrush");
            var __special74 = context;
            context.ProvideTargetProperty = CompiledAvaloniaXaml.XamlIlHelpers.vfw();
            var value_outarg_8 = __static_7.ProvideValue(__special74);
            context.ProvideTargetProperty = null;
            var value_8 = value_outarg_8;
            __special73.Value = value_8;
            context.PopParent();
            __special72.Add((global::Avalonia.Styling.SetterBase)__generated45);
            context.PopParent();
            __special68.Add((global::Avalonia.Styling.IStyle)__generated42);
            var __special75 = __special3.Styles;
            var __generated46 = new global::Avalonia.Styling.Style();
            context.PushParent(__generated46);
            // Adds the agent class to the run-origin match and sets only Foreground, to
            // ToneOrangeBrush. Because it is added after the plain run-origin text style, it wins
            // on borders that carry both classes, while the size of 9.5 and the bold weight still
            // come from the earlier style.
            __generated46.Selector = global::Avalonia.Styling.Selectors.OfType<global::Avalonia.Controls.TextBlock>(global::Avalonia.Styling.Selectors.Child(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType<global::Avalonia.Controls.Border>((global::Avalonia.Styling.Selector?)null), "run-origin"), "agent")));
            var __special76 = __generated46;
            var __special77 = __special76;
            var __generated47 = new global::Avalonia.Styling.Setter();
            context.PushParent(__generated47);
            __generated47.Property = global::Avalonia.Controls.TextBlock.ForegroundProperty;
            var __special78 = __generated47;
            var __static_8 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("ToneOrangeBrush");
            var __special79 = context;
            context.ProvideTargetProperty = CompiledAvaloniaXaml.XamlIlHelpers.vfw();
            var value_outarg_9 = __static_8.ProvideValue(__special79);
            context.ProvideTargetProperty = null;
            var value_9 = value_outarg_9;
            __special78.Value = value_9;
            context.PopParent();
            __special77.Add((global::Avalonia.Styling.SetterBase)__generated47);
            context.PopParent();
            __special75.Add((global::Avalonia.Styling.IStyle)__generated46);
            var __special80 = __special3.Styles;
            var __generated48 = new global::Avalonia.Styling.Style();
            // Styles Button elements with the run-chip class: padding of 10 at the sides, height
            // 26, font size 12, and a margin of 6 on the right and bottom only. Neighbouring chips
            // are therefore 6 apart, and a following row sits 6 lower. No extension is used, so
            // this style is not pushed.
            __generated48.Selector = global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.OfType<global::Avalonia.Controls.Button>((global::Avalonia.Styling.Selector?)null), "run-chip");
            var __special81 = __generated48;
            var __special82 = __special81;
            var __generated49 = new global::Avalonia.Styling.Setter();
            __generated49.Property = global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty;
            __generated49.Value = new global::Avalonia.Thickness(10.0,0.0,10.0,0.0);
            __special82.Add((global::Avalonia.Styling.SetterBase)__generated49);
            var __special83 = __special82;
            var __generated50 = new global::Avalonia.Styling.Setter();
            __generated50.Property = global::Avalonia.Layout.Layoutable.HeightProperty;
            __generated50.Value = 26.0;
            __special83.Add((global::Avalonia.Styling.SetterBase)__generated50);
            var __special84 = __special82;
            var __generated51 = new global::Avalonia.Styling.Setter();
            __generated51.Property = global::Avalonia.Controls.Primitives.TemplatedControl.FontSizeProperty;
            __generated51.Value = 12.0;
            __special84.Add((global::Avalonia.Styling.SetterBase)__generated51);
            var __special85 = __special82;
            var __generated52 = new global::Avalonia.Styling.Setter();
            __generated52.Property = global::Avalonia.Layout.Layoutable.MarginProperty;
            __generated52.Value = new global::Avalonia.Thickness(0.0,0.0,6.0,6.0);
            __special85.Add((global::Avalonia.Styling.SetterBase)__generated52);
            __special80.Add((global::Avalonia.Styling.IStyle)__generated48);
            var __special86 = __special3;
            // The single top-level element is a Border with the git-card class, set as the view's
            // Content. None of the twelve styles above targets git-card, so its look comes only
            // from styles outside this view, if any apply.
            var __generated53 = new global::Avalonia.Controls.Border();
            context.PushParent(__generated53);
            ((global::System.ComponentModel.ISupportInitialize)__generated53).BeginInit();
            // Like every element below, the border is attached to its parent right after it is
            // created, before its own properties and children are set.
            __special86.Content = __generated53;
            var __special87 = __generated53;
            __special87.Classes.Add("git-card");
            var __special88 = __special87;
            // DockPanel docks its children in the order they are added, and its last child fills
            // whatever space is left. The add order is therefore the layout: header, now strip,
            // answered-elsewhere text, answer host and error text stack from the top, then the
            // panel holding the stage list and diagram takes the rest. Hidden children take no
            // space, so the stack closes up.
            var __generated54 = new global::Avalonia.Controls.DockPanel();
            context.PushParent(__generated54);
            ((global::System.ComponentModel.ISupportInitialize)__generated54).BeginInit();
            __special88.Child = __generated54;
            var __special89 = __generated54;
            var __special90 = __special89;
            var __special91 = __special90.Children;
            var __generated55 = new global::Avalonia.Controls.Border();
            context.PushParent(__generated55);
            ((global::System.ComponentModel.ISupportInitialize)__generated55).BeginInit();
            __special91.Add(__generated55);
            var __special92 = __generated55;
            var __special93 = __special92;
            // Docked Top and added first, the header is the uppermost row, and each later Top
            // child stacks directly under the one before it.
            global::Avalonia.Controls.DockPanel.SetDock(__special93, global::Avalonia.Controls.Dock.Top);
            __special92.Name = "WorkflowRunHeader";
            var __resolved1 = __generated55;
            // Registering in the context's name scope is what makes the name findable. That scope
            // is attached to the root and completed only at the end of this method, and every
            // named element here follows the same pair of steps: set Name, then Register.
            context.AvaloniaNameScope.Register("WorkflowRunHeader", __resolved1);
            // Padding is 16 at the sides and 10 at the top and bottom. The same 16 is used by the
            // now strip, the answered-elsewhere text and the error text, so their left edges line
            // up with the header content.
            __special93.Padding = new global::Avalonia.Thickness(16.0,10.0,16.0,10.0);
            var __special94 = __special93;
            var __generated56 = global::Avalonia.Controls.Border.BorderBrushProperty;
            var __special95 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("BorderBrush");
            var __special96 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.Border.BorderBrushProperty;
            var __special97_outarg = __special95.ProvideValue(__special96);
            context.ProvideTargetProperty = null;
            var __special97 = __special97_outarg;
            // A DynamicResource result is applied with Bind, not assigned, so BorderBrush keeps
            // following the BorderBrush resource. Here the target is the real BorderBrushProperty,
            // whereas the setters inside styles got theirs from vfw.
            __special94.Bind(__generated56, (global::Avalonia.Data.BindingBase)__special97);
            // Thickness 0,0,0,1 draws only the bottom edge: a single divider 1 unit thick between
            // the header and the rows below it.
            __special93.BorderThickness = new global::Avalonia.Thickness(0.0,0.0,0.0,1.0);
            var __special98 = __special93;
            var __generated57 = new global::Avalonia.Controls.StackPanel();
            context.PushParent(__generated57);
            ((global::System.ComponentModel.ISupportInitialize)__generated57).BeginInit();
            __special98.Child = __generated57;
            var __special99 = __generated57;
            var __special100 = __special99;
            // Spacing of 6 separates the title row from the links row beneath it.
            __special100.Spacing = 6.0;
            var __special101 = __special100;
            var __special102 = __special101.Children;
            // The inner DockPanel holds the title row. Two right-docked items come first: the
            // diagram toggle takes the far right and the phase badge docks just left of it. The
            // back button and the slash then dock from the left, and the title stack, added last,
            // fills the gap between them.
            var __generated58 = new global::Avalonia.Controls.DockPanel();
            context.PushParent(__generated58);
            ((global::System.ComponentModel.ISupportInitialize)__generated58).BeginInit();
            __special102.Add(__generated58);
            var __special103 = __generated58;
            var __special104 = __special103;
            var __special105 = __special104.Children;
            var __generated59 = new global::Avalonia.Controls.Primitives.ToggleButton();
            context.PushParent(__generated59);
            ((global::System.ComponentModel.ISupportInitialize)__generated59).BeginInit();
            __special105.Add(__generated59);
            var __special106 = __generated59;
            var __special107 = __special106;
            // As the first right-docked child, the toggle sits at the very right edge of the row.
            global::Avalonia.Controls.DockPanel.SetDock(__special107, global::Avalonia.Controls.Dock.Right);
            __special106.Name = "WorkflowRunDiagramToggle";
            var __resolved2 = __generated59;
            context.AvaloniaNameScope.Register("WorkflowRunDiagramToggle", __resolved2);
            var __special108 = __special107;
            // The toggle carries the outline class rather than run-chip, so the chip sizing is
            // repeated below as local values: padding of 10 at the sides, height 26 and font size
            // 12, the same values the run-chip style uses.
            __special108.Classes.Add("outline");
            var __special109 = __special108;
            __special109.Padding = new global::Avalonia.Thickness(10.0,0.0,10.0,0.0);
            var __special110 = __special109;
            __special110.Height = 26.0;
            var __special111 = __special110;
            __special111.FontSize = 12.0;
            var __special112 = __special111;
            // A left margin of 8 keeps a gap between the toggle and the phase badge docked to its
            // left.
            __special112.Margin = new global::Avalonia.Thickness(8.0,0.0,0.0,0.0);
            var __special113 = __special112;
            var __generated60 = global::Avalonia.Visual.IsVisibleProperty;
            // IsVisible follows the value read through adsh. The path is a single property read
            // with an INotifyPropertyChanged accessor, so the toggle appears or disappears
            // whenever the data context raises PropertyChanged for that property.
            var __special114 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.adsh(), (global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>)global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            var __special115 = context;
            context.ProvideTargetProperty = global::Avalonia.Visual.IsVisibleProperty;
            var __special116_outarg = __special114.ProvideValue(__special115);
            context.ProvideTargetProperty = null;
            var __special116 = __special116_outarg;
            __special113.Bind(__generated60, (global::Avalonia.Data.BindingBase)__special116);
            var __special117 = __special113;
            var __generated61 = global::Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty;
            // IsChecked is bound to the value read through adsk. ToggleButton.IsChecked binds
            // two-way by default, so clicking the toggle writes back to the data context. The same
            // adsk path drives the diagram panel's visibility and, negated, the stage scroller's:
            // checking the toggle shows the diagram and hides the stage list, and unchecking it
            // does the reverse.
            var __special118 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.adsk(), (global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>)global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            var __special119 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty;
            var __special120_outarg = __special118.ProvideValue(__special119);
            context.ProvideTargetProperty = null;
            var __special120 = __special120_outarg;
            __special117.Bind(__generated61, (global::Avalonia.Data.BindingBase)__special120);
            // Sets the tooltip text and an automation id equal to the element name, so UI
            // automation can find the toggle by id without going through the name scope.
            global::Avalonia.Controls.ToolTip.SetTip(__special109, "The whole workflow, read only, with this run's state on each node");
            global::Avalonia.Automation.AutomationProperties.SetAutomationId(__special109, "WorkflowRunDiagramToggle");
            var __special121 = __special109;
            var __generated62 = new global::Avalonia.Controls.StackPanel();
            ((global::System.ComponentModel.ISupportInitialize)__generated62).BeginInit();
            // The toggle's content is a horizontal StackPanel holding a Workflow icon of size 12
            // and the Full diagram label, 6 apart. None of these three elements is pushed as a
            // parent, since none uses an extension.
            __special121.Content = __generated62;
            var __special122 = __generated62;
            var __special123 = __special122;
            __special123.Orientation = global::Avalonia.Layout.Orientation.Horizontal;
            var __special124 = __special123;
            __special124.Spacing = 6.0;
            var __special125 = __special124;
            var __special126 = __special125.Children;
            var __generated63 = new global::Lucide.Avalonia.LucideIcon();
            ((global::System.ComponentModel.ISupportInitialize)__generated63).BeginInit();
            __special126.Add(__generated63);
            var __special127 = __generated63;
            var __special128 = __special127;
            __special128.Kind = global::Lucide.Avalonia.LucideIconKind.Workflow;
            var __special129 = __special128;
            __special129.Size = 12.0;
            // The icon and the label are each centred vertically, so they line up inside the
            // 26-high toggle.
            __special128.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
            ((global::System.ComponentModel.ISupportInitialize)__generated63).EndInit();
            var __special130 = __special125.Children;
            var __generated64 = new global::Avalonia.Controls.TextBlock();
            ((global::System.ComponentModel.ISupportInitialize)__generated64).BeginInit();
            __special130.Add(__generated64);
            var __special131 = __generated64;
            var __special132 = __special131;
            __special132.Text = "Full diagram";
            __special131.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
            ((global::System.ComponentModel.ISupportInitialize)__generated64).EndInit();
            ((global::System.ComponentModel.ISupportInitialize)__generated62).EndInit();
            // This pop matches the push of the toggle. Its content panel, icon and label were
            // never pushed, so one pop brings the stack back to the inner DockPanel.
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)__generated59).EndInit();
            var __special133 = __special104.Children;
            var __generated65 = new global::Avalonia.Controls.Border();
            context.PushParent(__generated65);
            ((global::System.ComponentModel.ISupportInitialize)__generated65).BeginInit();
            __special133.Add(__generated65);
            var __special134 = __generated65;
            var __special135 = __special134;
            // As the second right-docked child, the badge docks just left of the toggle, and its
            // own left margin of 8 separates it from the title area.
            global::Avalonia.Controls.DockPanel.SetDock(__special135, global::Avalonia.Controls.Dock.Right);
            // The run-badge class supplies corner radius, padding, border thickness and alignment,
            // and the run-badge TextBlock style formats its text.
            __special134.Classes.Add("run-badge");
            __special134.Name = "WorkflowRunPhase";
            var __resolved3 = __generated65;
            context.AvaloniaNameScope.Register("WorkflowRunPhase", __resolved3);
            var __special136 = __special135;
            __special136.Margin = new global::Avalonia.Thickness(8.0,0.0,0.0,0.0);
            var __special137 = __special136;
            var __generated66 = global::Avalonia.Controls.Border.BackgroundProperty;
            // Background, BorderBrush and the text Foreground all bind to the same value read
            // through adsm. Each goes through the Tone converter with a different parameter:
            // tint-bg, tint-border and tint-text. One value from the data context thus yields a
            // matched set of three colours, and a change to it updates all three.
            var __special138 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.adsm(), (global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>)global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            // The binding extension is pushed while its converter is filled in. The StaticResource
            // lookup for Tone therefore starts at the binding and walks out through the badge, the
            // panels and the card to the root's Resources.
            context.PushParent(__special138);
            var __special139 = __special138;
            // Each of the three bindings makes its own StaticResource lookup, and all of them
            // resolve the single Tone entry registered on the root.
            var __toneResource0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("Tone");
            context.ProvideTargetProperty = CompiledAvaloniaXaml.XamlIlHelpers.vhp();
            var __toneConverter0 = __toneResource0.ProvideValue(context);
            context.ProvideTargetProperty = null;
            // The cast throws InvalidCastException if Tone resolves to anything other than an
            // IValueConverter, so that resource has to build a converter.
            __special139.Converter = (global::Avalonia.Data.Converters.IValueConverter)__toneConverter0;
            // The parameter string selects which variant the converter returns. The three strings
            // are literals, so renaming one means Tone must accept the new name.
            __special139.ConverterParameter = (object)"tint-bg";
            context.PopParent();
            var __special140 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.Border.BackgroundProperty;
            var __special141_outarg = __special138.ProvideValue(__special140);
            context.ProvideTargetProperty = null;
            var __special141 = __special141_outarg;
            // The converter and its parameter are set before ProvideValue is called, and the
            // resulting binding is applied to Background with Bind.
            __special137.Bind(__generated66, (global::Avalonia.Data.BindingBase)__special141);
            var __special142 = __special136;
            var __generated67 = global::Avalonia.Controls.Border.BorderBrushProperty;
            var __special143 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.adsm(), (global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>)global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.PushParent(__special143);
            var __special144 = __special143;
            var __toneResource1 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("Tone");
            context.ProvideTargetProperty = CompiledAvaloniaXaml.XamlIlHelpers.vhp();
            var __toneConverter1 = __toneResource1.ProvideValue(context);
            context.ProvideTargetProperty = null;
            __special144.Converter = (global::Avalonia.Data.Converters.IValueConverter)__toneConverter1;
            __special144.ConverterParameter = (object)"tint-border";
            context.PopParent();
            var __special145 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.Border.BorderBrushProperty;
            var __special146_outarg = __special143.ProvideValue(__special145);
            context.ProvideTargetProperty = null;
            var __special146 = __special146_outarg;
            __special142.Bind(__generated67, (global::Avalonia.Data.BindingBase)__special146);
            var __special147 = __special134;
            var __generated68 = new global::Avalonia.Controls.TextBlock();
            context.PushParent(__generated68);
            ((global::System.ComponentModel.ISupportInitialize)__generated68).BeginInit();
            // Because the TextBlock is the badge's Child, the run-badge > TextBlock style applies
            // to it.
            __special147.Child = __generated68;
            var __special150 = __generated68;
            var __special151 = __special150;
            var __generated69 = global::Avalonia.Controls.TextBlock.TextProperty;
            // The badge text comes from the value read through adso, a path separate from the adsm
            // value that colours it.
            var __special152 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.adso(), (global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>)global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            var __special153 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
            var __special154_outarg = __special152.ProvideValue(__special153);
            context.ProvideTargetProperty = null;
            var __special154 = __special154_outarg;
            __special151.Bind(__generated69, (global::Avalonia.Data.BindingBase)__special154);
            var __special155 = __special150;
            var __generated70 = global::Avalonia.Controls.TextBlock.ForegroundProperty;
            var __special156 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.adsm(), (global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>)global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.PushParent(__special156);
            var __special157 = __special156;
            var __toneResource2 = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("Tone");
            context.ProvideTargetProperty = CompiledAvaloniaXaml.XamlIlHelpers.vhp();
            var __toneConverter2 = __toneResource2.ProvideValue(context);
            context.ProvideTargetProperty = null;
            __special157.Converter = (global::Avalonia.Data.Converters.IValueConverter)__toneConverter2;
            __special157.ConverterParameter = (object)"tint-text";
            context.PopParent();
            var __special158 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.ForegroundProperty;
            var __special159_outarg = __special156.ProvideValue(__special158);
            context.ProvideTargetProperty = null;
            var __special159 = __special159_outarg;
            // Foreground uses the tint-text variant of the same adsm value. The run-badge text
            // style defined here sets no Foreground, so among these styles this binding alone sets
            // the text colour.
            __special155.Bind(__generated70, (global::Avalonia.Data.BindingBase)__special159);
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)__generated68).EndInit();
            // Pops the badge border; its TextBlock was popped just before, so the stack is back at
            // the inner DockPanel.
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)__generated65).EndInit();
            var __special160 = __special104.Children;
            var __generated71 = new global::Avalonia.Controls.Button();
            context.PushParent(__generated71);
            ((global::System.ComponentModel.ISupportInitialize)__generated71).BeginInit();
            __special160.Add(__generated71);
            var __special161 = __generated71;
            var __special162 = __special161;
            // As the first left-docked child, the back button sits at the far left of the title
            // row.
            global::Avalonia.Controls.DockPanel.SetDock(__special162, global::Avalonia.Controls.Dock.Left);
            __special161.Name = "WorkflowRunBackButton";
            var __resolved5 = __generated71;
            context.AvaloniaNameScope.Register("WorkflowRunBackButton", __resolved5);
            var __special163 = __special162;
            __special163.Classes.Add("icon-flat");
            var __special164 = __special163;
            // None of the styles here targets icon-flat. A width of NaN means automatic sizing in
            // Avalonia, and this local value outranks any Width a style supplies, so the button is
            // as wide as its text plus 6 on each side.
            __special164.Width = double.NaN;
            var __special165 = __special164;
            __special165.Padding = new global::Avalonia.Thickness(6.0,0.0,6.0,0.0);
            var __special166 = __special165;
            // Plain string content; the leading angle mark is part of the literal text.
            __special166.Content = "‹ Automation";
            var __special167 = __special166;
            global::Avalonia.Controls.ToolTip.SetTip(__special167, "Back to the workflow library");
            global::Avalonia.Automation.AutomationProperties.SetAutomationId(__special167, "WorkflowRunBackButton");
            var __special168 = __special167;
            var __generated72 = global::Avalonia.Controls.Button.CommandProperty;
            var __special169 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.adsq(), (global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>)global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            var __special170 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandProperty;
            var __special171_outarg = __special169.ProvideValue(__special170);
            context.ProvideTargetProperty = null;
            var __special171 = __special171_outarg;
            // Command is bound to the value read through adsq. A Button reflects its command's
            // CanExecute in its enabled state, so it is disabled whenever that command reports it
            // cannot run.
            __special168.Bind(__generated72, (global::Avalonia.Data.BindingBase)__special171);
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)__generated71).EndInit();
            var __special172 = __special104.Children;
            var __generated73 = new global::Avalonia.Controls.TextBlock();
            context.PushParent(__generated73);
            ((global::System.ComponentModel.ISupportInitialize)__generated73).BeginInit();
            __special172.Add(__generated73);
            var __special173 = __generated73;
            var __special174 = __special173;
            // Docked Left after the back button, the slash sits to its right, with a margin of 6
            // on each side, as a divider drawn in TextFaintBrush.
            global::Avalonia.Controls.DockPanel.SetDock(__special174, global::Avalonia.Controls.Dock.Left);
            var __special175 = __special174;
            __special175.Text = "/";
            var __special176 = __special175;
            __special176.FontSize = 13.0;
            var __special177 = __special176;
            __special177.Margin = new global::Avalonia.Thickness(6.0,0.0,6.0,0.0);
            var __special178 = __special177;
            __special178.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
            var __special179 = __special178;
            var __generated74 = global::Avalonia.Controls.TextBlock.ForegroundProperty;
            var __special180 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextFaintBrush");
            var __special181 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.ForegroundProperty;
            var __special182_outarg = __special180.ProvideValue(__special181);
            context.ProvideTargetProperty = null;
            var __special182 = __special182_outarg;
            __special179.Bind(__generated74, (global::Avalonia.Data.BindingBase)__special182);
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)__generated73).EndInit();
            var __special183 = __special104.Children;
            var __generated75 = new global::Avalonia.Controls.StackPanel();
            context.PushParent(__generated75);
            ((global::System.ComponentModel.ISupportInitialize)__generated75).BeginInit();
            // As the last child of the title row, this stack fills the width left between the
            // left-docked items and the right-docked badge and toggle. It holds the title above
            // the workflow name with no spacing and is centred vertically in the row.
            __special183.Add(__generated75);
            var __special184 = __generated75;
            var __special185 = __special184;
            __special185.Spacing = 0.0;
            var __special186 = __special185;
            __special186.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
            var __special187 = __special186.Children;
            var __generated76 = new global::Avalonia.Controls.TextBlock();
            context.PushParent(__generated76);
            ((global::System.ComponentModel.ISupportInitialize)__generated76).BeginInit();
            __special187.Add(__generated76);
            var __special188 = __generated76;
            var __special189 = __special188;
            __special189.Name = "WorkflowRunTitle";
            var __resolved6 = __generated76;
            context.AvaloniaNameScope.Register("WorkflowRunTitle", __resolved6);
            var __special190 = __special189;
            var __generated77 = global::Avalonia.Controls.TextBlock.TextProperty;
            var __special191 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.adst(), (global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>)global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            var __special192 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
            var __special193_outarg = __special191.ProvideValue(__special192);
            context.ProvideTargetProperty = null;
            var __special193 = __special193_outarg;
            // The title text comes from the value read through adst.
            __special190.Bind(__generated77, (global::Avalonia.Data.BindingBase)__special193);
            var __special194 = __special189;
            __special194.FontSize = 14.0;
            var __special195 = __special194;
            var __resolved7 = global::Avalonia.Media.FontWeight.SemiBold;
            var __special196 = __resolved7;
            __special195.FontWeight = __special196;
            var __special197 = __special195;
            var __resolved8 = global::Avalonia.Media.TextTrimming.CharacterEllipsis;
            var __special198 = __resolved8;
            // Ellipsis trimming matters because this stack gets only the leftover width, so a long
            // title is cut short rather than pushing into the badge or the toggle.
            __special197.TextTrimming = __special198;
            var __special199 = __special197;
            var __generated78 = global::Avalonia.Controls.TextBlock.ForegroundProperty;
            var __special200 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextHeadingBrush");
            var __special201 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.ForegroundProperty;
            var __special202_outarg = __special200.ProvideValue(__special201);
            context.ProvideTargetProperty = null;
            var __special202 = __special202_outarg;
            // Foreground binds to TextHeadingBrush as a local value on this TextBlock, not through
            // a style.
            __special199.Bind(__generated78, (global::Avalonia.Data.BindingBase)__special202);
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)__generated76).EndInit();
            var __special203 = __special186.Children;
            var __generated79 = new global::Avalonia.Controls.TextBlock();
            context.PushParent(__generated79);
            ((global::System.ComponentModel.ISupportInitialize)__generated79).BeginInit();
            __special203.Add(__generated79);
            var __special204 = __generated79;
            var __special205 = __special204;
            __special205.Name = "WorkflowRunWorkflowName";
            var __resolved9 = __generated79;
            context.AvaloniaNameScope.Register("WorkflowRunWorkflowName", __resolved9);
            var __special206 = __special205;
            var __generated80 = global::Avalonia.Controls.TextBlock.TextProperty;
            var __special207 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.adsw(), (global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>)global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            var __special208 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
            var __special209_outarg = __special207.ProvideValue(__special208);
            context.ProvideTargetProperty = null;
            var __special209 = __special209_outarg;
            // The second line is the workflow name, read through adsw, at size 11, trimmed the
            // same way, in TextMutedBrush.
            __special206.Bind(__generated80, (global::Avalonia.Data.BindingBase)__special209);
            var __special210 = __special205;
            __special210.FontSize = 11.0;
            var __special211 = __special210;
            var __resolved10 = global::Avalonia.Media.TextTrimming.CharacterEllipsis;
            var __special212 = __resolved10;
            __special211.TextTrimming = __special212;
            var __special213 = __special211;
            var __generated81 = global::Avalonia.Controls.TextBlock.ForegroundProperty;
            var __special214 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextMutedBrush");
            var __special215 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.ForegroundProperty;
            var __special216_outarg = __special214.ProvideValue(__special215);
            context.ProvideTargetProperty = null;
            var __special216 = __special216_outarg;
            __special213.Bind(__generated81, (global::Avalonia.Data.BindingBase)__special216);
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)__generated79).EndInit();
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)__generated75).EndInit();
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)__generated58).EndInit();
            var __special217 = __special101.Children;
            // The links ItemsControl is the second child of the header StackPanel, under the title
            // row. Its items come from the value read through adsy and its visibility from adta,
            // two separate bindings.
            var __generated82 = new global::Avalonia.Controls.ItemsControl();
            context.PushParent(__generated82);
            ((global::System.ComponentModel.ISupportInitialize)__generated82).BeginInit();
            __special217.Add(__generated82);
            var __special218 = __generated82;
            var __special219 = __special218;
            var __resolved11 = __generated82;
            context.AvaloniaNameScope.Register("WorkflowRunLinks", __resolved11);
            var __special220 = __special219;
            __special220.Name = "WorkflowRunLinks";
            var __special221 = __special220;
            var __generated83 = global::Avalonia.Controls.ItemsControl.ItemsSourceProperty;
            var __special222 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.adsy(), (global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>)global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            var __special223 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.ItemsControl.ItemsSourceProperty;
            var __special224_outarg = __special222.ProvideValue(__special223);
            context.ProvideTargetProperty = null;
            var __special224 = __special224_outarg;
            __special221.Bind(__generated83, (global::Avalonia.Data.BindingBase)__special224);
            var __special225 = __special220;
            var __generated84 = global::Avalonia.Visual.IsVisibleProperty;
            var __special226 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.adta(), (global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>)global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            var __special227 = context;
            context.ProvideTargetProperty = global::Avalonia.Visual.IsVisibleProperty;
            var __special228_outarg = __special226.ProvideValue(__special227);
            context.ProvideTargetProperty = null;
            var __special228 = __special228_outarg;
            __special225.Bind(__generated84, (global::Avalonia.Data.BindingBase)__special228);
            var __special229 = __special220;
            // The items panel is a template whose content is built by a deferred factory, so a
            // panel is created when the ItemsControl needs one rather than at this point.
            var __generated85 = new global::Avalonia.Markup.Xaml.Templates.ItemsPanelTemplate();
            __generated85.Content = global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::Avalonia.Controls.Control>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_57.Build_3, context);
            __special229.ItemsPanel = __generated85;
            var __special230 = __special220;
            // The item template is typed for WorkflowRunLinkViewModel, and its content is also
            // deferred: Build_4 produces the controls for each item.
            var __generated86 = new global::Avalonia.Markup.Xaml.Templates.DataTemplate();
            context.PushParent(__generated86);
            var __special231 = __generated86;
            __special231.DataType = typeof(global::Zensavex.App.ViewModels.WorkflowRunLinkViewModel);
            var __special232 = __special231;
            __special232.Content = global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::Avalonia.Controls.Control>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_57.Build_4, context);
            context.PopParent();
            __special230.ItemTemplate = __generated86;
            // Pops the links ItemsControl; the pops that follow close the header StackPanel and
            // the header Border.
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)__generated82).EndInit();
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)__generated57).EndInit();
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)__generated55).EndInit();
            var __special233 = __special90.Children;
            // The now strip is docked Top, directly under the header. It is a full-width flat
            // button with its content aligned left.
            var __generated92 = new global::Avalonia.Controls.Button();
            context.PushParent(__generated92);
            ((global::System.ComponentModel.ISupportInitialize)__generated92).BeginInit();
            __special233.Add(__generated92);
            var __special234 = __generated92;
            var __special235 = __special234;
            global::Avalonia.Controls.DockPanel.SetDock(__special235, global::Avalonia.Controls.Dock.Top);
            __special234.Name = "WorkflowRunNowStrip";
            var __resolved12 = __generated92;
            context.AvaloniaNameScope.Register("WorkflowRunNowStrip", __resolved12);
            var __special236 = __special235;
            __special236.Classes.Add("icon-flat");
            var __special237 = __special236;
            // A local width of NaN, as on the back button, makes the width automatic, and Stretch
            // then makes the strip span the card.
            __special237.Width = double.NaN;
            var __special238 = __special237;
            __special238.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch;
            var __special239 = __special238;
            __special239.HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Left;
            var __special240 = __special239;
            // Padding of 16 at the sides aligns the strip's icon with the header content above it;
            // 7 above and below keeps the band slim.
            __special240.Padding = new global::Avalonia.Thickness(16.0,7.0,16.0,7.0);
            var __special241 = __special240;
            // Zero corner radius on all four corners keeps the strip square, so it reads as a band
            // across the card.
            __special241.CornerRadius = new global::Avalonia.CornerRadius(0.0,0.0,0.0,0.0);
            var __special242 = __special241;
            var __generated93 = global::Avalonia.Visual.IsVisibleProperty;
            var __special243 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.adtq(), (global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>)global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            var __special244 = context;
            context.ProvideTargetProperty = global::Avalonia.Visual.IsVisibleProperty;
            var __special245_outarg = __special243.ProvideValue(__special244);
            context.ProvideTargetProperty = null;
            var __special245 = __special245_outarg;
            // Visible only while the value read through adtq is true. While hidden it takes no
            // space in the DockPanel, and the rows below move up.
            __special242.Bind(__generated93, (global::Avalonia.Data.BindingBase)__special245);
            global::Avalonia.Controls.ToolTip.SetTip(__special241, "Show the current stage");
            global::Avalonia.Automation.AutomationProperties.SetAutomationId(__special241, "WorkflowRunNowStrip");
            var __special246 = __special241;
            var __generated94 = global::Avalonia.Controls.Button.CommandProperty;
            var __special247 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.adts(), (global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>)global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            var __special248 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.Button.CommandProperty;
            var __special249_outarg = __special247.ProvideValue(__special248);
            context.ProvideTargetProperty = null;
            var __special249 = __special249_outarg;
            // Clicking runs the command read through adts, which the tooltip describes as showing
            // the current stage.
            __special246.Bind(__generated94, (global::Avalonia.Data.BindingBase)__special249);
            var __special250 = __special241;
            // The content is a horizontal stack, 7 apart, of an alert icon and a line of text. It
            // is pushed as a parent because both of its children use extensions.
            var __generated95 = new global::Avalonia.Controls.StackPanel();
            context.PushParent(__generated95);
            ((global::System.ComponentModel.ISupportInitialize)__generated95).BeginInit();
            __special250.Content = __generated95;
            var __special251 = __generated95;
            var __special252 = __special251;
            __special252.Orientation = global::Avalonia.Layout.Orientation.Horizontal;
            var __special253 = __special252;
            __special253.Spacing = 7.0;
            var __special254 = __special253;
            var __special255 = __special254.Children;
            var __generated96 = new global::Lucide.Avalonia.LucideIcon();
            context.PushParent(__generated96);
            ((global::System.ComponentModel.ISupportInitialize)__generated96).BeginInit();
            __special255.Add(__generated96);
            var __special256 = __generated96;
            var __special257 = __special256;
            // A CircleAlert icon of size 12, tinted with AccentBrush, the same brush that outlines
            // a current stage card.
            __special257.Kind = global::Lucide.Avalonia.LucideIconKind.CircleAlert;
            var __special258 = __special257;
            __special258.Size = 12.0;
            __special257.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
            var __special259 = __special258;
            var __generated97 = global::Lucide.Avalonia.LucideIcon.ForegroundProperty;
            var __special260 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("AccentBrush");
            var __special261 = context;
            context.ProvideTargetProperty = global::Lucide.Avalonia.LucideIcon.ForegroundProperty;
            var __special262_outarg = __special260.ProvideValue(__special261);
            context.ProvideTargetProperty = null;
            var __special262 = __special262_outarg;
            __special259.Bind(__generated97, (global::Avalonia.Data.BindingBase)__special262);
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)__generated96).EndInit();
            var __special263 = __special254.Children;
            var __generated98 = new global::Avalonia.Controls.TextBlock();
            context.PushParent(__generated98);
            ((global::System.ComponentModel.ISupportInitialize)__generated98).BeginInit();
            __special263.Add(__generated98);
            var __special264 = __generated98;
            var __special265 = __special264;
            __special265.Name = "WorkflowRunNowStripText";
            var __resolved13 = __generated98;
            context.AvaloniaNameScope.Register("WorkflowRunNowStripText", __resolved13);
            var __special266 = __special265;
            var __generated99 = global::Avalonia.Controls.TextBlock.TextProperty;
            var __special267 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.adtv(), (global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>)global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            var __special268 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
            var __special269_outarg = __special267.ProvideValue(__special268);
            context.ProvideTargetProperty = null;
            var __special269 = __special269_outarg;
            // The strip text comes from the value read through adtv, at size 12 in
            // TextPrimaryBrush.
            __special266.Bind(__generated99, (global::Avalonia.Data.BindingBase)__special269);
            var __special270 = __special265;
            __special270.FontSize = 12.0;
            var __special271 = __special270;
            __special271.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
            var __special272 = __special271;
            var __generated100 = global::Avalonia.Controls.TextBlock.ForegroundProperty;
            var __special273 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextPrimaryBrush");
            var __special274 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.ForegroundProperty;
            var __special275_outarg = __special273.ProvideValue(__special274);
            context.ProvideTargetProperty = null;
            var __special275 = __special275_outarg;
            __special272.Bind(__generated100, (global::Avalonia.Data.BindingBase)__special275);
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)__generated98).EndInit();
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)__generated95).EndInit();
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)__generated92).EndInit();
            var __special276 = __special90.Children;
            // A muted line of text docked under the now strip, inset 16 at the sides with 4 above
            // and below. Its text comes from adty and its visibility from adua, two separate
            // paths, so the text can be set while the line stays hidden.
            var __generated101 = new global::Avalonia.Controls.TextBlock();
            context.PushParent(__generated101);
            ((global::System.ComponentModel.ISupportInitialize)__generated101).BeginInit();
            __special276.Add(__generated101);
            var __special277 = __generated101;
            var __special278 = __special277;
            global::Avalonia.Controls.DockPanel.SetDock(__special278, global::Avalonia.Controls.Dock.Top);
            __special277.Name = "WorkflowRunAnsweredElsewhere";
            var __resolved14 = __generated101;
            context.AvaloniaNameScope.Register("WorkflowRunAnsweredElsewhere", __resolved14);
            var __special279 = __special278;
            __special279.Margin = new global::Avalonia.Thickness(16.0,4.0,16.0,4.0);
            var __special280 = __special279;
            var __generated102 = global::Avalonia.Controls.TextBlock.TextProperty;
            var __special281 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.adty(), (global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>)global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            var __special282 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
            var __special283_outarg = __special281.ProvideValue(__special282);
            context.ProvideTargetProperty = null;
            var __special283 = __special283_outarg;
            __special280.Bind(__generated102, (global::Avalonia.Data.BindingBase)__special283);
            var __special284 = __special279;
            var __generated103 = global::Avalonia.Visual.IsVisibleProperty;
            var __special285 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.adua(), (global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>)global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            var __special286 = context;
            context.ProvideTargetProperty = global::Avalonia.Visual.IsVisibleProperty;
            var __special287_outarg = __special285.ProvideValue(__special286);
            context.ProvideTargetProperty = null;
            var __special287 = __special287_outarg;
            __special284.Bind(__generated103, (global::Avalonia.Data.BindingBase)__special287);
            var __special288 = __special279;
            __special288.FontSize = 12.0;
            var __special289 = __special288;
            var __generated104 = global::Avalonia.Controls.TextBlock.ForegroundProperty;
            var __special290 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("TextMutedBrush");
            var __special291 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.ForegroundProperty;
            var __special292_outarg = __special290.ProvideValue(__special291);
            context.ProvideTargetProperty = null;
            var __special292 = __special292_outarg;
            __special289.Bind(__generated104, (global::Avalonia.Data.BindingBase)__special292);
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)__generated101).EndInit();
            var __special293 = __special90.Children;
            // A ContentControl docked next. Its Content is bound to the value read through adud,
            // and its visibility follows aduf.
            var __generated105 = new global::Avalonia.Controls.ContentControl();
            context.PushParent(__generated105);
            ((global::System.ComponentModel.ISupportInitialize)__generated105).BeginInit();
            __special293.Add(__generated105);
            var __special294 = __generated105;
            var __special295 = __special294;
            global::Avalonia.Controls.DockPanel.SetDock(__special295, global::Avalonia.Controls.Dock.Top);
            __special294.Name = "WorkflowRunAnswerHost";
            var __resolved15 = __generated105;
            context.AvaloniaNameScope.Register("WorkflowRunAnswerHost", __resolved15);
            var __special296 = __special294;
            var __special297 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.adud(), (global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>)global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            var __special298 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.ContentControl.ContentProperty;
            var __special299_outarg = __special297.ProvideValue(__special298);
            context.ProvideTargetProperty = null;
            var __special299 = __special299_outarg;
            // Content is assigned through the XamlDynamicSetters.afli helper rather than Bind;
            // ProvideTargetProperty still names ContentProperty for this extension call.
            global::CompiledAvaloniaXaml.XamlDynamicSetters.afli(__special296, __special299);
            var __special300 = __special294;
            var __special301 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.aduf(), (global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>)global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            var __special302 = context;
            context.ProvideTargetProperty = global::Avalonia.Visual.IsVisibleProperty;
            var __special303_outarg = __special301.ProvideValue(__special302);
            context.ProvideTargetProperty = null;
            var __special303 = __special303_outarg;
            __special300.Bind(global::Avalonia.Visual.IsVisibleProperty, (global::Avalonia.Data.BindingBase)__special303);
            var __special304 = __special294.DataTemplates;
            var __generated106 = new global::Avalonia.Markup.Xaml.Templates.DataTemplate();
            context.PushParent(__generated106);
            var __special305 = __generated106;
            // A local data template: when the bound content is a WorkflowRunQuestionViewModel,
            // this template renders it, with its controls built lazily by Build_5. Content of any
            // other type does not match here, and the lookup goes on to templates further up the
            // tree.
            __special305.DataType = typeof(global::Zensavex.App.ViewModels.WorkflowRunQuestionViewModel);
            var __special306 = __special305;
            __special306.Content = global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::Avalonia.Controls.Control>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_57.Build_5, context);
            context.PopParent();
            __special304.Add((global::Avalonia.Controls.Templates.IDataTemplate)__generated106);
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)__generated105).EndInit();
            var __special307 = __special90.Children;
            // The error text is the last Top-docked row. It has a margin of 16 at the sides and 12
            // above and below, takes its text from advk and its visibility from advm, and is drawn
            // at size 12.5 in DangerTextBrush.
            var __generated111 = new global::Avalonia.Controls.TextBlock();
            context.PushParent(__generated111);
            ((global::System.ComponentModel.ISupportInitialize)__generated111).BeginInit();
            __special307.Add(__generated111);
            var __special308 = __generated111;
            var __special309 = __special308;
            global::Avalonia.Controls.DockPanel.SetDock(__special309, global::Avalonia.Controls.Dock.Top);
            __special308.Name = "WorkflowRunError";
            var __resolved16 = __generated111;
            context.AvaloniaNameScope.Register("WorkflowRunError", __resolved16);
            var __special310 = __special309;
            __special310.Margin = new global::Avalonia.Thickness(16.0,12.0,16.0,12.0);
            var __special311 = __special310;
            var __generated112 = global::Avalonia.Controls.TextBlock.TextProperty;
            var __special312 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.advk(), (global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>)global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            var __special313 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.TextProperty;
            var __special314_outarg = __special312.ProvideValue(__special313);
            context.ProvideTargetProperty = null;
            var __special314 = __special314_outarg;
            __special311.Bind(__generated112, (global::Avalonia.Data.BindingBase)__special314);
            var __special315 = __special310;
            var __generated113 = global::Avalonia.Visual.IsVisibleProperty;
            var __special316 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.advm(), (global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>)global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            var __special317 = context;
            context.ProvideTargetProperty = global::Avalonia.Visual.IsVisibleProperty;
            var __special318_outarg = __special316.ProvideValue(__special317);
            context.ProvideTargetProperty = null;
            var __special318 = __special318_outarg;
            __special315.Bind(__generated113, (global::Avalonia.Data.BindingBase)__special318);
            var __special319 = __special310;
            __special319.FontSize = 12.5;
            // Unlike the trimmed title, the error text wraps: a message breaks onto as many lines
            // as it needs, and the DockPanel gives the row that height, which shrinks the stage
            // area below it.
            __special319.TextWrapping = global::Avalonia.Media.TextWrapping.Wrap;
            var __special320 = __special319;
            var __generated114 = global::Avalonia.Controls.TextBlock.ForegroundProperty;
            var __special321 = new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("DangerTextBrush");
            var __special322 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.TextBlock.ForegroundProperty;
            var __special323_outarg = __special321.ProvideValue(__special322);
            context.ProvideTargetProperty = null;
            var __special323 = __special323_outarg;
            __special320.Bind(__generated114, (global::Avalonia.Data.BindingBase)__special323);
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)__generated111).EndInit();
            var __special324 = __special90.Children;
            // As the last child of the main DockPanel, this Panel fills all the space left after
            // the Top rows. Its two children overlap in the same area, and only their visibility
            // bindings decide which one shows.
            var __generated115 = new global::Avalonia.Controls.Panel();
            context.PushParent(__generated115);
            ((global::System.ComponentModel.ISupportInitialize)__generated115).BeginInit();
            __special324.Add(__generated115);
            var __special325 = __generated115;
            var __special326 = __special325;
            var __special327 = __special326.Children;
            var __generated116 = new global::Avalonia.Controls.ScrollViewer();
            context.PushParent(__generated116);
            ((global::System.ComponentModel.ISupportInitialize)__generated116).BeginInit();
            __special327.Add(__generated116);
            var __special328 = __generated116;
            var __special329 = __special328;
            var __resolved17 = __generated116;
            context.AvaloniaNameScope.Register("WorkflowRunStagesScroller", __resolved17);
            var __special330 = __special329;
            __special330.Name = "WorkflowRunStagesScroller";
            var __special331 = __special330;
            // Disabling horizontal scrolling gives the content exactly the viewport width, so the
            // stage cards fit that width and never scroll sideways. Vertical scrolling is Auto, so
            // a scroll bar appears only when the stages are taller than the area.
            global::Avalonia.Controls.ScrollViewer.SetHorizontalScrollBarVisibility(__special330, global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled);
            var __special332 = __special331;
            global::Avalonia.Controls.ScrollViewer.SetVerticalScrollBarVisibility(__special331, global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
            var __special333 = __special332;
            var __generated117 = global::Avalonia.Visual.IsVisibleProperty;
            // Not() inverts the adsk value that is also bound to the toggle's IsChecked. With the
            // toggle checked the scroller is hidden; with it unchecked the scroller shows.
            var __special334 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Not().Property(CompiledAvaloniaXaml.XamlIlHelpers.adsk(), (global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>)global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            var __special335 = context;
            context.ProvideTargetProperty = global::Avalonia.Visual.IsVisibleProperty;
            var __special336_outarg = __special334.ProvideValue(__special335);
            context.ProvideTargetProperty = null;
            var __special336 = __special336_outarg;
            __special333.Bind(__generated117, (global::Avalonia.Data.BindingBase)__special336);
            var __special337 = __special332;
            var __generated118 = new global::Avalonia.Controls.ItemsControl();
            context.PushParent(__generated118);
            ((global::System.ComponentModel.ISupportInitialize)__generated118).BeginInit();
            // The stage ItemsControl is the scroller's content, so the whole list scrolls as one.
            __special337.Content = __generated118;
            var __special338 = __generated118;
            var __special339 = __special338;
            var __resolved18 = __generated118;
            context.AvaloniaNameScope.Register("WorkflowRunStages", __resolved18);
            var __special340 = __special339;
            __special340.Name = "WorkflowRunStages";
            var __special341 = __special340;
            var __generated119 = global::Avalonia.Controls.ItemsControl.ItemsSourceProperty;
            var __special342 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.advo(), (global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>)global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            var __special343 = context;
            context.ProvideTargetProperty = global::Avalonia.Controls.ItemsControl.ItemsSourceProperty;
            var __special344_outarg = __special342.ProvideValue(__special343);
            context.ProvideTargetProperty = null;
            var __special344 = __special344_outarg;
            // The stage items come from the value read through advo.
            __special341.Bind(__generated119, (global::Avalonia.Data.BindingBase)__special344);
            var __special345 = __special340;
            // The whole list gets margins of 12 on the left, 10 on top, 16 on the right and 12 at
            // the bottom. Each card adds its own 8 below, from the run-stage style.
            __special345.Margin = new global::Avalonia.Thickness(12.0,10.0,16.0,12.0);
            var __special346 = __special345;
            var __generated120 = new global::Avalonia.Markup.Xaml.Templates.DataTemplate();
            context.PushParent(__generated120);
            var __special347 = __generated120;
            // Each stage item is a WorkflowRunStageViewModel rendered through a deferred template
            // built by Build_8.
            __special347.DataType = typeof(global::Zensavex.App.ViewModels.WorkflowRunStageViewModel);
            var __special348 = __special347;
            __special348.Content = global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::Avalonia.Controls.Control>((nint)(delegate*<global::System.IServiceProvider, object>)&XamlClosure_57.Build_8, context);
            context.PopParent();
            __special346.ItemTemplate = __generated120;
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)__generated118).EndInit();
            // Pops the scroller after its ItemsControl, returning to the overlay Panel.
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)__generated116).EndInit();
            var __special358 = __special326.Children;
            // The second overlay child is the diagram panel, visible while the adsk value is true.
            // That is the opposite of the scroller's condition, so the diagram takes the stage
            // list's place.
            var __generated128 = new global::Avalonia.Controls.Panel();
            context.PushParent(__generated128);
            ((global::System.ComponentModel.ISupportInitialize)__generated128).BeginInit();
            __special358.Add(__generated128);
            var __special359 = __generated128;
            var __special360 = __special359;
            var __resolved19 = __generated128;
            context.AvaloniaNameScope.Register("WorkflowRunDiagramTab", __resolved19);
            var __special361 = __special360;
            __special361.Name = "WorkflowRunDiagramTab";
            var __special362 = __special361;
            var __generated129 = global::Avalonia.Visual.IsVisibleProperty;
            var __special363 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.adsk(), (global::System.Func<global::System.WeakReference<object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>)global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            var __special364 = context;
            context.ProvideTargetProperty = global::Avalonia.Visual.IsVisibleProperty;
            var __special365_outarg = __special363.ProvideValue(__special364);
            context.ProvideTargetProperty = null;
            var __special365 = __special365_outarg;
            __special362.Bind(__generated129, (global::Avalonia.Data.BindingBase)__special365);
            var __special366 = __special361.Children;
            // An empty Decorator registered as WorkflowRunDiagramPresenter. Nothing in this method
            // sets its Child, so it has no content when the tree is finished. It is not pushed as
            // a parent because it uses no extension.
            var __generated130 = new global::Avalonia.Controls.Decorator();
            ((global::System.ComponentModel.ISupportInitialize)__generated130).BeginInit();
            __special366.Add(__generated130);
            var __special367 = __generated130;
            var __special368 = __special367;
            var __resolved20 = __generated130;
            context.AvaloniaNameScope.Register("WorkflowRunDiagramPresenter", __resolved20);
            var __special369 = __special368;
            __special369.Name = "WorkflowRunDiagramPresenter";
            ((global::System.ComponentModel.ISupportInitialize)__generated130).EndInit();
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)__generated128).EndInit();
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)__generated115).EndInit();
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)__generated54).EndInit();
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)__generated53).EndInit();
            // This pop removes the root that was pushed at the start. Every earlier push has now
            // been matched, and the parent stack is as it was before the method began.
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)__that).EndInit();
            // The name scope is attached to the root, so the names registered above can be looked
            // up from the view. For a UserControl, which is a StyledElement, the pattern test
            // always succeeds.
            if(__implicitRoot is global::Avalonia.StyledElement __styledRoot) { global::Avalonia.Controls.NameScope.SetNameScope(__styledRoot, context.AvaloniaNameScope); }
            // Completing the scope closes it to further registrations, so this call must come
            // after every Register in the tree.
            context.AvaloniaNameScope.Complete();
        }
    }
}
