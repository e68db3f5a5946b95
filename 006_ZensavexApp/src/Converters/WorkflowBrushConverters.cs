using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Zensavex.App.ViewModels;
using Zensavex.Application.Dto.Automation;

namespace Zensavex.App.Converters;

/// <summary>
/// The shared brush shades of the workflow views: the plain accent (no parameter, "type-line"),
/// a soft tile fill ("tile", "tint-bg") and its outline ("tile-border", "tint-border"), as
/// <see cref="NavToneBrushConverter"/> shades a tone.
/// </summary>
internal static class WorkflowBrushShades
{
    public static IBrush Shade(Color color, object? parameter) => (parameter as string) switch
    {
        "tile" or "tint-bg" => new SolidColorBrush(color, 0.14),
        "tile-border" or "tint-border" => new SolidColorBrush(color, 0.35),
        _ => new SolidColorBrush(color),
    };

    /// <summary>The colour of the theme brush named <paramref name="key"/>; grey when the theme has none.</summary>
    public static Color Resource(string key)
    {
        var app = Avalonia.Application.Current;
        return app is not null &&
               app.TryGetResource(key, app.ActualThemeVariant, out var resource) &&
               resource is ISolidColorBrush brush
            ? brush.Color
            : Colors.Gray;
    }
}

/// <summary>A node's accent: from its type (<see cref="WorkflowNodePresentation.AccentKeyOf"/>) or its accent key.</summary>
public sealed class WorkflowNodeBrushConverter : MarkupExtension, IValueConverter
{
    public override object ProvideValue(IServiceProvider serviceProvider) => this;

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var key = value switch
        {
            WorkflowNodeType type => WorkflowNodePresentation.AccentKeyOf(type),
            string accentKey when accentKey.Length > 0 => accentKey,
            _ => null,
        };
        return key is null ? null : WorkflowBrushShades.Shade(WorkflowBrushShades.Resource(key), parameter);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>A trigger service's brand colour: its literal colour, else its theme token.</summary>
public sealed class WorkflowTriggerBrushConverter : MarkupExtension, IValueConverter
{
    public override object ProvideValue(IServiceProvider serviceProvider) => this;

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not WorkflowTriggerService service)
        {
            return null;
        }
        var color = service.Literal ?? WorkflowBrushShades.Resource(service.Token);
        return WorkflowBrushShades.Shade(color, parameter);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
