/*
 * Builds in code a vertical panel of three usage rows: a context meter, tokens and cost, and
 * nested usage. Each control is bound by property name to the current data context. Every named
 * control is registered in the name scope taken from the service provider. Rows and single values
 * hide through bound visibility flags, so the data context decides what shows. The same service
 * provider is also passed to the tone brush converter's ProvideValue.
 */
using System;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Zensavex.App.Converters;

namespace Zensavex.App.Views;

public partial class WorkspacePropertiesView : UserControl
{
	private partial class XamlClosure_74
	{
		/// <summary>
		/// Every control is created fresh here, so each call returns a new, unparented tree, with
		/// the root StackPanel typed as object.
		/// </summary>
		public static object Build_4(IServiceProvider serviceProvider)
		{
			// When the provider has no INameScope, nameScope is null and each ?.Register call
			// below is skipped; the bindings still work.
			var nameScope = serviceProvider.GetService(typeof(INameScope)) as INameScope;
			var root = new StackPanel
			{
				Spacing = 5d
			};

			// Context usage row: label, meter and token text.
			var contextRow = new Grid
			{
				Name = "ContextRow",
				ColumnDefinitions = new ColumnDefinitions("50,*,30,86"),
				ColumnSpacing = 5d
			};
			// The columns are "50,*,30,86". The label gets a fixed 50, the meter fills the
			// remaining width, and the token text spans the last two columns (30+86=116).
			nameScope?.Register("ContextRow", contextRow);
			contextRow.Bind(Visual.IsVisibleProperty, new Binding("HasContextUsage"));
			root.Children.Add(contextRow);

			var contextLabel = new TextBlock
			{
				Text = "Context"
			};
			contextLabel.Classes.Add("meter-label");
			contextLabel.Bind(ToolTip.TipProperty, new Binding("ContextTooltip"));
			contextRow.Children.Add(contextLabel);

			var contextBar = new ProgressBar
			{
				Name = "ContextBar"
			};
			nameScope?.Register("ContextBar", contextBar);
			Grid.SetColumn(contextBar, 1);
			contextBar.Classes.Add("meter");
			// The fallback is the string "0". It is used when the binding to
			// ContextUsagePercentSafe cannot produce a value.
			contextBar.Bind(ProgressBar.ValueProperty, new Binding("ContextUsagePercentSafe")
			{
				FallbackValue = "0"
			});
			// The bar hides when HasContextPercent is false while the row stays visible under
			// HasContextUsage, so the token text can show without a meter.
			contextBar.Bind(Visual.IsVisibleProperty, new Binding("HasContextPercent"));
			// The result of ProvideValue is cast to IValueConverter, so it must return a converter
			// or the cast throws InvalidCastException. The converter turns ContextTone into the
			// bar's foreground brush.
			contextBar.Bind(ProgressBar.ForegroundProperty, new Binding("ContextTone")
			{
				Converter = (IValueConverter)new NavToneBrushConverter().ProvideValue(serviceProvider)
			});
			AutomationProperties.SetName(contextBar, "Context");
			contextBar.Bind(ToolTip.TipProperty, new Binding("ContextTooltip"));
			contextRow.Children.Add(contextBar);

			var contextValue = new TextBlock
			{
				Name = "ContextValue"
			};
			nameScope?.Register("ContextValue", contextValue);
			Grid.SetColumn(contextValue, 2);
			Grid.SetColumnSpan(contextValue, 2);
			contextValue.Classes.Add("prop-value-mono");
			contextValue.Bind(TextBlock.TextProperty, new Binding("ContextTokensText"));
			contextValue.Bind(ToolTip.TipProperty, new Binding("ContextTooltip"));
			contextRow.Children.Add(contextValue);

			// Tokens and cost row.
			var tokensCostRow = new Grid
			{
				Name = "TokensCostRow",
				ColumnDefinitions = new ColumnDefinitions("*,Auto"),
				ColumnSpacing = 8d
			};
			nameScope?.Register("TokensCostRow", tokensCostRow);
			// The row follows HasTokensOrCost, but each child has its own flag, so one of tokens
			// or cost can be hidden inside a visible row.
			tokensCostRow.Bind(Visual.IsVisibleProperty, new Binding("HasTokensOrCost"));
			root.Children.Add(tokensCostRow);

			var tokensValue = new TextBlock
			{
				Name = "TokensValue",
				HorizontalAlignment = HorizontalAlignment.Left,
				TextAlignment = TextAlignment.Left
			};
			nameScope?.Register("TokensValue", tokensValue);
			tokensValue.Classes.Add("prop-value-mono");
			tokensValue.Bind(TextBlock.TextProperty, new Binding("TokensText"));
			tokensValue.Bind(Visual.IsVisibleProperty, new Binding("HasTokens"));
			AutomationProperties.SetName(tokensValue, "Tokens");
			tokensValue.Bind(ToolTip.TipProperty, new Binding("TokensTooltip"));
			tokensCostRow.Children.Add(tokensValue);

			var costValue = new TextBlock
			{
				Name = "CostValue"
			};
			nameScope?.Register("CostValue", costValue);
			// The cost text sits in the Auto column, sized to its text, and the tokens take the
			// rest, left aligned.
			Grid.SetColumn(costValue, 1);
			costValue.Classes.Add("prop-value-mono");
			costValue.Bind(TextBlock.TextProperty, new Binding("CostText"));
			costValue.Bind(Visual.IsVisibleProperty, new Binding("HasCost"));
			AutomationProperties.SetName(costValue, "Cost");
			costValue.Bind(ToolTip.TipProperty, new Binding("CostTooltip"));
			tokensCostRow.Children.Add(costValue);

			// Nested usage row.
			var nestedUsageRow = new Grid
			{
				Name = "NestedUsageRow",
				ColumnDefinitions = new ColumnDefinitions("50,*"),
				ColumnSpacing = 5d
			};
			nameScope?.Register("NestedUsageRow", nestedUsageRow);
			nestedUsageRow.Bind(Visual.IsVisibleProperty, new Binding("HasNestedUsage"));
			root.Children.Add(nestedUsageRow);

			// This label has no Name and is not registered. Its text is bound to NestedUsageLabel
			// instead of a fixed string.
			var nestedLabel = new TextBlock();
			nestedLabel.Classes.Add("meter-label");
			nestedLabel.Bind(TextBlock.TextProperty, new Binding("NestedUsageLabel"));
			nestedLabel.Bind(ToolTip.TipProperty, new Binding("NestedUsageTooltip"));
			nestedUsageRow.Children.Add(nestedLabel);

			var nestedValue = new TextBlock
			{
				Name = "NestedValue",
				HorizontalAlignment = HorizontalAlignment.Left,
				TextAlignment = TextAlignment.Left
			};
			nameScope?.Register("NestedValue", nestedValue);
			Grid.SetColumn(nestedValue, 1);
			nestedValue.Classes.Add("prop-value-mono");
			nestedValue.Bind(TextBlock.TextProperty, new Binding("NestedUsageText"));
			// The automation name stays fixed while the visible label text is bound, so the two
			// can differ.
			AutomationProperties.SetName(nestedValue, "Codex tokens");
			nestedValue.Bind(ToolTip.TipProperty, new Binding("NestedUsageTooltip"));
			nestedUsageRow.Children.Add(nestedValue);

			return root;
		}
	}
}
