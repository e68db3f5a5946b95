using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Zensavex.App.Converters;

/// <summary>
/// Maps a service brand — the label on an <c>IssueItem.SourceLabel</c>, or a harness kind —
/// to a <see cref="Avalonia.Media.IBrush"/>, for a service mark in the Inbox.
///
/// Two shapes from one brand:
///   - the full mark fill: the brand brush as-is;
///   - the quiet tile behind it (parameter <c>"tile"</c>): the brand colour at a low alpha.
///
/// Unknown or empty labels fall back to the GitHub brand brush.
/// </summary>
public sealed class BrandBrushConverter : MarkupExtension, IValueConverter
{
    /// <summary>
    /// Label → brand-resource key.
    /// </summary>
    private static readonly Dictionary<string, string> Map =
        new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["GitHub"] = "BrandGitHubBrush",
        ["GitLab"] = "BrandGitLabBrush",
        ["Jira"] = "BrandJiraBrush",
        ["Linear"] = "BrandLinearBrush",
        ["YouTrack"] = "BrandYouTrackBrush",
        ["Azure DevOps"] = "BrandAzureDevOpsBrush",
        // The agent harnesses.
        ["Claude Code"] = "BrandClaudeBrush",
        ["Claude"] = "BrandClaudeBrush",
        ["Codex"] = "BrandCodexBrush",
        ["OpenCode"] = "BrandOpenCodeBrush",
    };

    /// <inheritdoc />
    public object? Convert(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture)
    {
        // Labels match case-insensitively; a non-string, empty or unknown label uses the GitHub
        // brush.
        var key = value is string label && Map.TryGetValue(label, out var mapped)
            ? mapped
            : "BrandGitHubBrush";

        if (Avalonia.Application.Current?.TryGetResource(key, null, out var resource) == true
            && resource is ISolidColorBrush brush)
        {
            // An alpha of 31 of 255 is about 12% opacity, e.g. a brand red becomes a faint red
            // tile that the full-strength mark can sit on.
            var tile = string.Equals(parameter as string, "tile", System.StringComparison.OrdinalIgnoreCase)
                ? Color.FromArgb(31, brush.Color.R, brush.Color.G, brush.Color.B)
                : (Color?)null;
            // The tile is a new brush; without the tile parameter the shared theme brush is
            // returned as is.
            return tile is { } background ? new SolidColorBrush(background, 1.0) : brush;
        }

        // Resource missing (e.g. converter evaluated outside an app theme) → a visible
        // neutral rather than a binding failure.
        return Brushes.Gray;
    }

    /// <inheritdoc />
    public object ConvertBack(
        object? value,
        Type targetType,
        object? parameter,
        CultureInfo culture)
        => throw new System.NotSupportedException();

    /// <inheritdoc />
    public override object ProvideValue(System.IServiceProvider serviceProvider) => this;
}
