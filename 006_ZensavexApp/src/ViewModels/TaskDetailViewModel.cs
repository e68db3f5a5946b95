/*
 * Detail pane state for a task row: a list of facts, a markdown description and attached images.
 * HasImages is computed from the image list.
 */
using System.Collections.Generic;
using Zensavex.Application.Dto;

namespace Zensavex.App.ViewModels;

public sealed class TaskDetailViewModel : DetailViewModelBase
{
    /// <summary>
    /// The lists default to empty arrays, so Count is always safe to read and HasImages starts
    /// false.
    /// </summary>
    private IReadOnlyList<InboxFact> facts = System.Array.Empty<InboxFact>();
    private string? descriptionMarkdown;
    private IReadOnlyList<TaskImageItem> images = System.Array.Empty<TaskImageItem>();

    public IReadOnlyList<InboxFact> Facts { get => facts; set => SetProperty(ref facts, value); }
    public string? DescriptionMarkdown { get => descriptionMarkdown; set => SetProperty(ref descriptionMarkdown, value); }
    public IReadOnlyList<TaskImageItem> Images { get => images; set => SetProperty(ref images, value); }
    public bool HasImages => Images.Count > 0;
}
