using System.Globalization;
using Avalonia.Data.Converters;
using LiveMarkdown.Avalonia;

namespace Zensavex.App.Converters;

/// <summary>
/// Markdown text as the builder a <see cref="MarkdownRenderer"/> renders (its <c>MarkdownBuilder</c>).
/// Written from the views that bind through it (<c>{x:Static conv:MarkdownBuilderConverter.Instance}</c>):
/// each value becomes a fresh builder holding the text; null reads as an empty document.
/// </summary>
public sealed class MarkdownBuilderConverter : IValueConverter
{
    public static readonly MarkdownBuilderConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => new ObservableStringBuilder(value as string ?? value?.ToString() ?? string.Empty);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
