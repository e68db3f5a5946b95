using System;
using System.Threading;
using System.Threading.Tasks;
using Zensavex.Domain.Dto;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zensavex.App.ViewModels;

/// <summary>A title generator the dialog can offer: the configured AI agent's name (for labels) and
/// the call that writes a pull-request title from the staged diff.</summary>
public sealed record PrTitleGeneration(
    string AgentName,
    Func<CancellationToken, Task<string>> GenerateAsync);

/// <summary>
/// Dialog for opening a pull request from a branch on a host. The title is required and can be filled
/// in by the configured AI agent. The head branch is fixed by the caller; the base branch defaults to
/// the repository's default branch but can be edited. Draft is a toggle. <see cref="Result"/> holds
/// the request once the user confirms.
/// </summary>
public partial class CreatePrDialogViewModel : ViewModelBase
{
    private readonly PrTitleGeneration? _generation;
    private CancellationTokenSource? _generateCts;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCreate))]
    private string title = string.Empty;

    public string HeadBranch { get; }

    [ObservableProperty]
    private string body = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCreate))]
    private string baseBranch = string.Empty;

    /// <summary>Optional note shown beside the base-branch field about how it was worked out (§16
    /// PR-BASE-001), e.g. "matches this workspace's base". Distinct from <see cref="BaseBranch"/>,
    /// which stays the editable value (empty when nothing could be worked out).</summary>
    public string? BaseBranchNote { get; }

    public bool HasBaseBranchNote => !string.IsNullOrEmpty(BaseBranchNote);

    [ObservableProperty]
    private bool draft;

    [ObservableProperty]
    private bool isGenerating;

    /// <summary>
    /// Status or error for the last Generate attempt (asking, error message). Shown under the title
    /// field.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasGenerateMessage))]
    private string? generateMessage;

    public bool HasGenerateMessage => !string.IsNullOrEmpty(GenerateMessage);

    /// <summary>
    /// Whitespace-only values do not count. Create trims both values before building the request.
    /// </summary>
    public bool CanCreate => !string.IsNullOrWhiteSpace(Title) && !string.IsNullOrWhiteSpace(BaseBranch);

    public bool CanGenerateTitle => _generation is not null;

    public string GenerateTooltip =>
        _generation is null
            ? string.Empty
            : $"Generate a title with {_generation.AgentName}. Uses your subscription limits or API tokens.";

    /// <summary>Requests the dialog be closed; the argument is whether PR was created.</summary>
    public Action<bool>? RequestClose { get; set; }

    public CreatePrRequest? Result { get; private set; }

    public CreatePrDialogViewModel(
        string headBranch,
        string defaultBaseBranch,
        string? title,
        string? body = null,
        PrTitleGeneration? generation = null,
        string? baseBranchNote = null)
    {
        HeadBranch = headBranch;
        BaseBranchNote = baseBranchNote;
        // A null base branch still gives an editable empty field, which keeps CanCreate false
        // until one is entered.
        BaseBranch = defaultBaseBranch ?? string.Empty;
        Title = title ?? string.Empty;
        Body = body ?? string.Empty;
        _generation = generation;
    }

    [RelayCommand]
    private async Task GenerateTitleAsync()
    {
        // The IsGenerating guard stops overlapping runs. A second run would replace _generateCts,
        // and Cancel could then no longer stop the first.
        if (_generation is null || IsGenerating)
            return;

        // This only runs when no generation is in flight, so disposing the previous source cannot
        // pull a token out from under a running call.
        _generateCts?.Dispose();
        _generateCts = new CancellationTokenSource();
        var token = _generateCts.Token;
        IsGenerating = true;
        GenerateMessage = $"Asking {_generation.AgentName}…";
        try
        {
            var title = await _generation.GenerateAsync(token);
            // Cancel may fire while the agent is still working. If the call returns normally after
            // that, its title is discarded so a closed dialog never overwrites the field.
            if (token.IsCancellationRequested)
                return;
            // Clear any prior message first.
            GenerateMessage = null;
            // A blank or whitespace-only answer keeps whatever the user already typed. For
            // example, "  Fix login  " becomes "Fix login".
            if (!string.IsNullOrWhiteSpace(title))
                Title = title.Trim();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not an error, so no message stays under the title field.
            GenerateMessage = null;
        }
        catch (Exception ex)
        {
            GenerateMessage = "Couldn't generate a title. Enter one or try again. " + ex.Message;
        }
        finally
        {
            IsGenerating = false;
        }
    }

    [RelayCommand]
    private void Create()
    {
        // The command can still be invoked while CanCreate is false, so the check is repeated here
        // and no Result is set.
        if (!CanCreate)
            return;
        Result = new CreatePrRequest(
            Title.Trim(),
            string.IsNullOrWhiteSpace(Body) ? null : Body.Trim(),
            HeadBranch,
            BaseBranch.Trim(),
            Draft);
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel()
    {
        // This only signals the token. The running generation sees it through the check after
        // await or through OperationCanceledException, and either path leaves Title untouched.
        _generateCts?.Cancel();
        RequestClose?.Invoke(false);
    }
}
