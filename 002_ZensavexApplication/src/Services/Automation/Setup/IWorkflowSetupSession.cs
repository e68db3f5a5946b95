using Zensavex.Application.Dto.Automation;

namespace Zensavex.Application.Services.Automation.Setup;

/// <summary>
/// The setup assistant as its window drives it: the snapshot it shows and the change it listens
/// to, the ways to start (by hand, from a template, from history, editing a saved workflow), the
/// answers, retries and saves. <see cref="WorkflowSetupSession"/> is the one implementation.
/// </summary>
public interface IWorkflowSetupSession
{
    SetupSnapshot Snapshot { get; }

    event EventHandler? Changed;

    Task<HistoryDigestOutcome> BuildPreviewAsync(CancellationToken ct);

    Task StartManualAsync(CancellationToken ct);

    Task StartManualAsync(SetupAnalyzer? analyzer, CancellationToken ct);

    Task StartFromTemplateAsync(string templateId, CancellationToken ct);

    Task StartFromTemplateAsync(string templateId, SetupAnalyzer? analyzer, CancellationToken ct);

    Task StartEditingAsync(string workflowId, CancellationToken ct);

    Task StartEditingAsync(string workflowId, SetupAnalyzer? analyzer, CancellationToken ct);

    Task BeginDiscoveryAsync(SetupAnalyzer analyzer, HistoryDigestOutcome? preview, CancellationToken ct);

    Task ExploreRemainingAsync(CancellationToken ct);

    Task SuggestTemplateAnswersAsync(SetupQuestion question, SetupAnalyzer? chosen, HistoryDigestOutcome? preview, CancellationToken ct);

    bool UseAnalyzer(SetupAnalyzer analyzer);

    Task SendAsync(string text, CancellationToken ct);

    Task ChooseAsync(string questionId, IReadOnlyList<string> optionIds, CancellationToken ct);

    Task ConnectionChangedAsync(CancellationToken ct);

    Task RetryAsync(CancellationToken ct);

    Task RetryWithAsync(SetupAnalyzer analyzer, CancellationToken ct);

    Task<WorkflowCreationResult> SaveAsync();

    Task<WorkflowCreationResult> SaveAsCopyAsync();

    void StartOver();
}
