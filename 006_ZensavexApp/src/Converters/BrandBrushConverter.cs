using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Zensavex.App.Services;

namespace Zensavex.App.Converters;

/// <summary>
/// Resolves a service brand name ("GitHub", "GitLab", …) or an agent CLI
/// name ("Claude Code", "Codex", "OpenCode", "Antigravity") to the
/// corresponding <c>Brand*Brush</c> theme resource. Use wherever a dot,
/// tile, or background needs brand coloring.
/// </summary>
/// <remarks>
/// "Antigravity" opts out with <c>TextDimBrush</c> — a neutral gray
/// for a card that has no single brand hue. Any other
/// unrecognized name resolves to <c>BrandGitHubBrush</c>: a loud default
/// beats silence when a new service arrives without a mapping here.
/// Passing <c>"tile"</c> as the converter parameter yields a ~12%-alpha
/// wash for tinting regions.
/// </remarks>
public sealed class BrandBrushConverter : MarkupExtension, IValueConverter
{
    /// <summary>
    /// Lookups ignore case, so "github" and "GITHUB" resolve to the same key; aliases share one
    /// brush.
    /// </summary>
    private static readonly Dictionary<string, string> Map =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["GitHub"]        = "BrandGitHubBrush",
            ["GitLab"]        = "BrandGitLabBrush",
            ["Jira"]          = "BrandJiraBrush",
            ["Linear"]        = "BrandLinearBrush",
            ["YouTrack"]      = "BrandYouTrackBrush",
            ["Azure DevOps"]  = "BrandAzureDevOpsBrush",

            // Agent CLIs — their brands, by name and by alias.
            ["Claude Code"]      = "BrandClaudeBrush",
            ["Claude"]           = "BrandClaudeBrush",
            ["Codex"]            = "BrandCodexBrush",
            ["OpenCode"]         = "BrandOpenCodeBrush",

            // No single brand hue — neutral.
            ["Antigravity"]      = "TextDimBrush",
            ["Antigravity CLI"]  = "TextDimBrush",
        };

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var name = value as string;

        // Names the map doesn't know may be catalog agents (by kind or
        // name): use the agent's own hue when it parses.
        if (name != null && !Map.ContainsKey(name))
        {
            // Matching here is ordinal and case-sensitive, unlike the map, so "codex" hits the map
            // but an agent kind must match exactly.
            var agent = AgentCatalog.Agents.FirstOrDefault(a =>
                string.Equals(a.Kind, name, StringComparison.Ordinal)
                || string.Equals(a.Name, name, StringComparison.Ordinal));
            if (agent is not null)
            {
                if (agent.Color is { } c && Color.TryParse(c, out var col))
                {
                    // The tile wash uses alpha 31 out of 255, about 12% opacity, while keeping the
                    // agent's own red, green and blue.
                    if (parameter is string tile && string.Equals(tile, "tile", StringComparison.OrdinalIgnoreCase))
                        return new SolidColorBrush(Color.FromArgb(31, col.R, col.G, col.B));
                    return new SolidColorBrush(col);
                }

                // No resolvable hue → the neutral dim tile, exactly like
                // the Antigravity entries: fall through with that name.
                value = "Antigravity";
            }
        }

        // Null, non-string and unmapped names all land on BrandGitHubBrush, so a missing mapping
        // still shows colour.
        var resourceKey = value is string n && Map.TryGetValue(n, out var mapped)
            ? mapped
            : "BrandGitHubBrush";
        if (Avalonia.Application.Current?.TryGetResource(resourceKey, null, out var brush) == true
            && brush is ISolidColorBrush solid)
        {
            if (parameter is string p && string.Equals(p, "tile", StringComparison.OrdinalIgnoreCase))
            {
                var color = solid.Color;
                return new SolidColorBrush(Color.FromArgb(31, color.R, color.G, color.B));
            }
            return solid;
        }
        // Reached only when no application is running or the resource is missing or not a solid
        // brush; gray keeps bindings from getting null.
        return Brushes.Gray;
    }

    /// <summary>
    /// Brand colour is display-only, so a two-way binding through this converter throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();

    /// <summary>
    /// Returning this lets XAML use the converter inline as a markup extension without declaring a
    /// resource.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => this;
}
