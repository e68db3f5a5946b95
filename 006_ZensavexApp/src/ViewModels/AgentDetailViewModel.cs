/*
 * Holds the fields an agent row's detail pane binds to: task link data, a message, a workspace
 * label and a task icon geometry. Every setter goes through SetProperty, so bound views are
 * notified only when a value actually changes.
 */
using Avalonia.Media;

namespace Zensavex.App.ViewModels;

public sealed class AgentDetailViewModel : DetailViewModelBase
{
    /// <summary>
    /// HasTask is stored on its own and is not derived from the task fields below.
    /// </summary>
    private bool hasTask;
    private string? taskSource;
    private string? taskRepository;
    private string? taskUrl;
    private string? taskNumber;
    private string? message;
    private string? workspaceLabel;
    private Geometry? taskIcon;

    public bool HasTask { get => hasTask; set => SetProperty(ref hasTask, value); }

    /// <summary>
    /// The setter is private, so code outside the class can read the icon but not assign it.
    /// </summary>
    public Geometry? TaskIcon { get => taskIcon; private set => SetProperty(ref taskIcon, value); }

    public string? TaskSource { get => taskSource; set => SetProperty(ref taskSource, value); }

    public string? TaskRepository { get => taskRepository; set => SetProperty(ref taskRepository, value); }

    public string? TaskUrl { get => taskUrl; set => SetProperty(ref taskUrl, value); }

    public string? TaskNumber { get => taskNumber; set => SetProperty(ref taskNumber, value); }

    public string? Message { get => message; set => SetProperty(ref message, value); }

    public string? WorkspaceLabel { get => workspaceLabel; set => SetProperty(ref workspaceLabel, value); }
}
