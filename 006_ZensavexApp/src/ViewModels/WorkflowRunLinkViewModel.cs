using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zensavex.Application.Dto.Automation.Runs;
using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One link a run produced, bound to its chip. The open itself is handed in
/// as a seam because opening is a host concern. A null seam leaves the
/// command inert rather than guessing.
/// </summary>
public sealed partial class WorkflowRunLinkViewModel : ObservableObject
{
    private readonly Action<string>? _openUrl;

    public WorkflowRunLinkViewModel(
        WorkflowRunLink link,
        Action<string>? openUrl) : base()
    {
        _openUrl = openUrl;
        Link = link;
    }

    public WorkflowRunLink Link { get; }

    public string Label => Link.Label;

    public string Url => Link.Url;

    /// <summary>The PR state or CI conclusion, or null for links that carry none.</summary>
    public string? State => string.IsNullOrWhiteSpace(Link.State) ? null : Link.State;

    /// <summary>
    /// Stays in step with State, so a blank or whitespace-only state never shows an empty badge.
    /// </summary>
    public bool HasState => State is not null;

    public LucideIconKind Icon => WorkflowRunPresentation.LinkIcon(Link.Kind);

    /// <summary>Stable per link kind.</summary>
    public string AutomationId => "WorkflowRunLink-" + Link.Kind;

    /// <summary>
    /// The toolkit generates OpenCommand from this method; with no seam it runs and does nothing,
    /// and it is never disabled.
    /// </summary>
    [RelayCommand]
    private void Open()
    {
        // Passes the raw Url through unchanged; any checking of it is left to the seam.
        _openUrl?.Invoke(Link.Url);
    }
}
