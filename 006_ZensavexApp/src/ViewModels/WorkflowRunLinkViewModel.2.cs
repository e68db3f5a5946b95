using System.Diagnostics.CodeAnalysis;
using Zensavex.Application.Dto.Automation.Runs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lucide.Avalonia;

namespace Zensavex.App.ViewModels;

/// <summary>One row of a run's related-link list. The row opens the link and
/// carries the icon and name the list shows.
/// </summary>
public sealed partial class WorkflowRunLinkViewModel : ObservableObject
{
    /// <summary>
    /// Null when the row was built without an opener; the Open command then does nothing rather
    /// than failing.
    /// </summary>
    private readonly Action<string>? open;

    /// <param name="link">The link; its <see cref="WorkflowRunLink.Kind"/>
    /// picks the row's icon.</param>
    /// <param name="openUrl">Where the row's button sends its address; null
    /// leaves the row display-only.</param>
    public WorkflowRunLinkViewModel(WorkflowRunLink link, Action<string>? openUrl)
    {
        // Stored as given. A null opener is allowed and makes the row display-only, so no check is
        // done here.
        open = openUrl;
        // Label, Url, State, Icon and AutomationId all read from this link on each access, so they
        // always match it.
        Link = link;
    }

    /// <summary>The link as the run's record carries it.</summary>
    public WorkflowRunLink Link { get; }

    /// <summary>The link's own name — what it is called in the record.</summary>
    public string Label => Link.Label;

    /// <summary>The link's address; the row's button opens it.</summary>
    public string Url => Link.Url;

    /// <summary>The linked item's own lifecycle state, carried beside the
    /// link; null when the record carries none.</summary>
    public string? State => string.IsNullOrWhiteSpace(Link.State) ? null : Link.State;

    /// <summary>Whether the row carries a lifecycle state.</summary>
    public bool HasState => State is not null;

    /// <summary>The list's icon convention for this kind.</summary>
    public LucideIconKind Icon => WorkflowRunPresentation.LinkIcon(Link.Kind);

    /// <summary>A per-kind automation identifier for the row, so tests and automation address each one.</summary>
    public string AutomationId => "WorkflowRunLink-" + Link.Kind;

    /// <summary>Opens this link.</summary>
    [RelayCommand]
    private void Open() => open?.Invoke(Link.Url);
}
