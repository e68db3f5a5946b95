namespace Zensavex.App.Services;

/// <summary>The answer to "archive this task and its subtasks?": whether to archive at all, and whether the subtasks go too.</summary>
public sealed record ArchiveTreeChoice(bool Confirmed, bool IncludeSubtasks);
