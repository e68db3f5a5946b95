using Avalonia.Media;
using Zensavex.Application.Dto.StandaloneSessions;
using Zensavex.Application.Services.StandaloneSessions;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Zensavex.App.ViewModels;

/// <summary>
/// One standalone session, shown as a workspace row in the sidebar.
/// </summary>
public sealed partial class StandaloneSessionNodeViewModel : WorkspaceRowViewModel
{
    /// <summary>Fixed tooltip line for a session with no project (a folder link shows <c>in {FolderName}</c> instead).</summary>
    public const string KindLine = "Session · no project";

    /// <summary>
    /// This Id is set once from the item. Apply never changes it, or SessionKey, or FolderId.
    /// </summary>
    public Guid Id { get; }
    /// <summary>The session's own key.</summary>
    public string SessionKey { get; }
    public Guid? FolderId { get; }
    /// <summary>True when the session is attached to a folder.</summary>
    public bool IsFolderLink => FolderId is not null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WorkspaceTooltip))]
    private string folderName;

    /// <summary>The path of the folder the session is attached to, if known.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WorkspaceTooltip))]
    private string? folderPath;

    [ObservableProperty]
    private string? resumeSessionId;

    // The name the row is shown under is resolved from these three titles.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WorkspaceDisplayName), nameof(WorkspaceAccessibleName), nameof(InboxContext))]
    private string? displayName;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WorkspaceDisplayName), nameof(WorkspaceAccessibleName), nameof(InboxContext))]
    private string? agentTitle;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(WorkspaceDisplayName), nameof(WorkspaceAccessibleName), nameof(InboxContext))]
    private string? promptTitle;

    [ObservableProperty]
    private DateTime createdAt;

    public StandaloneSessionNodeViewModel(StandaloneSessionItem item)
    {
        Id = item.Id;
        SessionKey = item.SessionKey;
        FolderId = item.FolderId;
        Apply(item);
    }

    /// <summary>
    /// Refreshes the row from the session's item; an agent title, harness or
    /// resume id the item lacks keeps the value already known.
    /// </summary>
    public void Apply(StandaloneSessionItem item)
    {
        // Last activity is taken from the creation time, so the sidebar orders sessions by when
        // they were created.
        Path = item.WorkspaceRoot;
        // A blank name reads as no name.
        DisplayName = string.IsNullOrWhiteSpace(item.DisplayName) ? null : item.DisplayName;
        PromptTitle = item.PromptTitle;
        CreatedAt = item.CreatedAt;
        LastActivityAt = item.CreatedAt;
        // An empty or missing agent title, harness or resume id keeps the value already known, so
        // a partial refresh never clears it.
        if (item.AgentTitle is { Length: > 0 })
        {
            AgentTitle = item.AgentTitle;
        }

        if (item.HarnessKind is { Length: > 0 })
        {
            HarnessKind = item.HarnessKind;
        }

        if (item.ResumeSessionId is { Length: > 0 })
        {
            ResumeSessionId = item.ResumeSessionId;
        }
    }

    /// <summary>
    /// The resolver is given the three titles in this order: user name, then agent title, then
    /// prompt title.
    /// </summary>
    public override string WorkspaceDisplayName => StandaloneSessionNames.Resolve(
        DisplayName, AgentTitle, PromptTitle);

    /// <summary>Tooltip line after the status/harness line, when the session holds a folder.</summary>
    public static string FolderKindLine(string? folderName) =>
        $"Session · in {folderName ?? "a folder"}";

    public override string WorkspaceTooltip
    {
        get
        {
            var lines = new List<string>(3);
            var status = DetailedStatusLine(HarnessDisplayName);
            if (status is not null)
            {
                lines.Add(status);
            }
            else
            {
                // When there is no detailed status line, the harness name and the agent status are
                // used instead.
                lines.Add($"{HarnessDisplayName} · {AgentStatusText}");
            }

            lines.Add(IsFolderLink ? FolderKindLine(FolderName) : KindLine);
            // A folder link shows its folder's path when known and falls back to the workspace
            // root. A session with no project shows the workspace root.
            lines.Add(IsFolderLink ? FolderPath ?? Path : Path);
            return string.Join("\n", lines);
        }
    }
}
