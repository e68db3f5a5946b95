/*
 * Code-behind for an Avalonia user control. The constructor loads the XAML. A static helper turns
 * a waypoint inspector context's instance content into display JSON and field chips, then raises
 * change notifications so bound views refresh. A nested builder creates, in code, a segment
 * button, a text block and a chip list host, each bound to properties of its data context.
 */
using System;
using System.Text.Json.Nodes;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Zensavex.App.Framework;
using Zensavex.Application.Models;

namespace Zensavex.App.Views;

public partial class WorkflowInspectorView : UserControl
{
	public WorkflowInspectorView()
	{
		InitializeComponent();
	}

	/// <summary>
	/// Serializes the instance content and parses it into the display JSON and the field chips.
	/// </summary>
	internal static void ApplyContentOverride(object? ctx, WorkflowInspectorView view)
	{
		// Only a WaypointInspectorContext is updated; any other context, null included, is left
		// unchanged.
		if (ctx is WaypointInspectorContext waypointCtx)
		{
			var json = WaypointDataRenderer.SerializeDict(waypointCtx.Instance.Content);
			var (parsed, chips) = WaypointDataRenderer.ParseForDisplay(json);
			waypointCtx.DisplayJson = parsed;
			waypointCtx.FieldChips = chips;

			// These are raised after both values are set, so a binding sees the new JSON and chips
			// together; HasFieldChips is raised too so bindings on it re-evaluate.
			waypointCtx.OnPropertyChanged(nameof(WaypointInspectorContext.DisplayJson));
			waypointCtx.OnPropertyChanged(nameof(WaypointInspectorContext.FieldChips));
			waypointCtx.OnPropertyChanged(nameof(WaypointInspectorContext.HasFieldChips));
		}
	}

	private class InspectorViewBuilder
	{
		public static object BuildSegmentButton2(IServiceProvider serviceProvider)
		{
			var button = new Button();
			button.Classes.Add("workflow-inspector-segment");
			// The "selected" and "implied" style classes follow the bound IsSelected and IsImplied
			// values, so styles can show segment state.
			button.BindClass("selected", new Binding("IsSelected"), null);
			button.BindClass("implied", new Binding("IsImplied"), null);
			button.Bind(Button.CommandProperty, new Binding("SelectCommand"));
			// Label serves as both the visible text and the automation name.
			button.Bind(AutomationProperties.NameProperty, new Binding("Label"));
			button.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

			var text = new TextBlock();
			button.Content = text;
			text.Bind(TextBlock.TextProperty, new Binding("Label"));
			// Long labels wrap and stay centred inside the segment.
			text.TextWrapping = TextWrapping.Wrap;
			text.TextAlignment = TextAlignment.Center;

			return button;
		}

		public static object BuildTextBlock(IServiceProvider serviceProvider)
		{
			var text = new TextBlock();
			text.Bind(TextBlock.TextProperty, new Binding("Label"));
			text.TextWrapping = TextWrapping.Wrap;
			return text;
		}

		public static object BuildChipListHost(IServiceProvider serviceProvider)
		{
			var host = new ContentControl();
			host.Bind(ContentControl.ContentProperty, new Binding("Chips"));
			// The template comes from a resource observable, so it resolves once the host reaches
			// the tree and follows later changes to that resource.
			host.Bind(ContentControl.ContentTemplateProperty, host.GetResourceObservable("WorkflowInspectorChipList"));
			host.HorizontalContentAlignment = HorizontalAlignment.Stretch;
			return host;
		}
	}
}
