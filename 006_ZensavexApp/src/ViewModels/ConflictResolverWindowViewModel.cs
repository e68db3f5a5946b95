/*
 * Drives a merge-conflict resolver window. LoadAsync fetches the operation state and conflicted
 * files, rebuilds Files and reselects a file. Each selection change clears the panes and starts an
 * unawaited stage load, which fills the panes and parses the working file into hunks. Hunk choices
 * reassemble ResultText, and the whole-file buttons overwrite it directly. MarkResolved writes
 * ResultText back and moves to a neighbouring file; Continue and Abort end the operation through
 * RequestClose, and Continue reloads in place when git stops on new conflicts. Async paths compare
 * a captured file with SelectedFile before writing, so results for a file that is no longer
 * selected are dropped.
 */
using System.Collections.ObjectModel;
using System.Threading;
using Zensavex.App.Services;
using Zensavex.Application.Services;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Exceptions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace Zensavex.App.ViewModels;

/// <summary>
/// Backs the merge-conflict resolver dialog: a file list, a three-pane preview
/// (ours | result | theirs), a hunk switcher, AI suggest and continue/abort.
/// Services are resolved per action from a fresh DI scope.
/// </summary>
public partial class ConflictResolverWindowViewModel : ViewModelBase
{
   private readonly Guid _worktreeId;
   private readonly IServiceScopeFactory _scopeFactory;

   /// <summary>
   /// Setting this refreshes every selection-derived flag and runs OnSelectedFileChanged, which
   /// resets the panes and starts loading the new file.
   /// </summary>
   [ObservableProperty, NotifyPropertyChangedFor(nameof(IsTextualSelected), nameof(IsBinarySelected), nameof(IsBlockedSelected), nameof(IsDeletionSelected), nameof(SelectedFileLabel), nameof(HasSelection))]
   private ConflictedFileViewModel? selectedFile;

   /// <summary>The parsed conflict structure for the selected file; null when no textual file is loaded.</summary>
   private ParsedConflictFile? _parsed;

   /// <summary>The file whose stage content has been loaded into the panes; null while a load is pending.</summary>
   private ConflictedFileViewModel? _loadedFile;

   /// <summary>
   /// Set to the first hunk by RebuildHunks and stepped by NextHunk and PrevHunk.
   /// </summary>
   [ObservableProperty]
   private ConflictHunkViewModel? selectedHunk;

   /// <summary>Raised to close the dialog; true after the operation was continued successfully.</summary>
   public Action<bool>? RequestClose { get; set; }

   public bool HasConflictHunks => Hunks.Count > 0;

   public bool HasSelection => SelectedFile is not null;

   /// <summary>
   /// An access failure overrides the file's own kind: the file stops counting as textual and
   /// counts as blocked. That disables AI suggest, the whole-file choices and MarkResolved for it.
   /// </summary>
   public bool IsTextualSelected => !SelectedAccessFailed && (SelectedFile?.IsTextual ?? false);

   public bool IsBlockedSelected => SelectedAccessFailed || (SelectedFile?.IsBlocked ?? false);

   public bool IsBinarySelected => SelectedFile?.IsBinary ?? false;

   public bool IsDeletionSelected => SelectedFile?.IsDeletion ?? false;

   public bool HasInProgressOperation => Operation != InProgressOperation.None;

   public bool HasNoFiles => Files.Count == 0;

   public bool IsAiSuggestEnabled => AiConfigured && IsTextualSelected && !IsAiBusy;

   public string SelectedFileLabel => SelectedFile?.Path ?? string.Empty;

   /// <summary>
   /// Shown when the file list is empty; the wording depends only on whether an operation is still
   /// in progress.
   /// </summary>
   public string EmptyStateLabel => HasInProgressOperation
      ? "All conflicts resolved. Select Continue to finish."
      : "No operation in progress.";

   /// <summary>
   /// Only merge and rebase kinds show the HEAD name, and a null name is shown as unknown.
   /// </summary>
   public string OperationLabel => Operation switch
   {
      InProgressOperation.Merge => $"Merge in progress (HEAD = {OperationHeadName ?? "unknown"})",
      InProgressOperation.Rebase => $"Rebase in progress (HEAD = {OperationHeadName ?? "unknown"})",
      InProgressOperation.InteractiveRebase => $"Interactive rebase in progress (HEAD = {OperationHeadName ?? "unknown"})",
      InProgressOperation.CherryPick => "Cherry-pick in progress",
      InProgressOperation.Revert => "Revert in progress",
      _ => "No operation in progress",
   };

   public ObservableCollection<ConflictedFileViewModel> Files { get; } = [];

   [ObservableProperty]
   private string oursText = string.Empty;

   [ObservableProperty]
   private string theirsText = string.Empty;

   [ObservableProperty]
   private string baseText = string.Empty;

   [ObservableProperty]
   private string resultText = string.Empty;

   public ObservableCollection<ConflictHunkViewModel> Hunks { get; } = [];

   [ObservableProperty]
   private bool isLoading;

   [ObservableProperty]
   private bool isAiBusy;

   [ObservableProperty]
   private bool isContinueBusy;

   [ObservableProperty]
   private bool isAbortBusy;

   /// <summary>
   /// Changing the operation also re-raises HasNoFiles and EmptyStateLabel, since the empty-state
   /// wording depends on it.
   /// </summary>
   [ObservableProperty, NotifyPropertyChangedFor(nameof(OperationLabel), nameof(HasInProgressOperation), nameof(EmptyStateLabel), nameof(HasNoFiles))]
   private InProgressOperation operation;

   [ObservableProperty, NotifyPropertyChangedFor(nameof(OperationLabel))]
   private string? operationHeadName;

   [ObservableProperty, NotifyPropertyChangedFor(nameof(OperationLabel))]
   private string? operationOntoSha;

   [ObservableProperty]
   private string? errorMessage;

   [ObservableProperty]
   private string? aiUnavailableReason;

   [ObservableProperty, NotifyPropertyChangedFor(nameof(IsAiSuggestEnabled))]
   private bool aiConfigured;

   /// <summary>
   /// Set true only when LoadStagesAsync fails for the still-selected file, and reset on every
   /// selection change. It also re-evaluates AiSuggestCommand.
   /// </summary>
   [ObservableProperty, NotifyPropertyChangedFor(nameof(IsTextualSelected), nameof(IsBlockedSelected), nameof(IsAiSuggestEnabled)), NotifyCanExecuteChangedFor(nameof(AiSuggestCommand))]
   private bool selectedAccessFailed;

   public ConflictResolverWindowViewModel(Guid worktreeId, string worktreePath, IServiceScopeFactory scopeFactory)
   {
      _worktreeId = worktreeId;
      _scopeFactory = scopeFactory;

      // HasNoFiles and EmptyStateLabel are computed from Files, so any add, remove or clear must
      // raise them by hand.
      Files.CollectionChanged += (_, _) =>
      {
         OnPropertyChanged(nameof(HasNoFiles));
         OnPropertyChanged(nameof(EmptyStateLabel));
      };
   }

   /// <summary>Loads the conflict set and stage content, then selects the first file.</summary>
   public async Task LoadAsync(CancellationToken cancellationToken = default)
   {
      IsLoading = true;
      ErrorMessage = null;

      try
      {
         using var scope = _scopeFactory.CreateScope();
         var conflicts = scope.ServiceProvider.GetRequiredService<IConflictService>();
         var ai = scope.ServiceProvider.GetRequiredService<IConflictAiAssistant>();
         // AI availability is read once per load, not per suggestion.
         AiConfigured = ai.IsConfigured;

         var snapshot = await conflicts.LoadAsync(_worktreeId, cancellationToken);
         Operation = snapshot.State.Operation;
         OperationHeadName = snapshot.State.HeadName;
         OperationOntoSha = snapshot.State.OntoSha;

         // The path is captured before Clear so a reload keeps the same file selected. For
         // example, with files a, b, c and b selected, a reload returning b, c keeps b, while one
         // returning only c falls back to the first file.
         var previouslySelected = SelectedFile?.Path;
         Files.Clear();
         foreach (var file in snapshot.Files)
         {
            Files.Add(new ConflictedFileViewModel(file));
         }

         var next = previouslySelected is null ? null : Files.FirstOrDefault(f => f.Path == previouslySelected);
         next ??= Files.FirstOrDefault();

         SelectedFile = next;
      }
      catch (Exception ex)
      {
         // If the service call fails before Clear, the previously loaded files stay listed.
         ErrorMessage = ex.Message;
      }
      finally
      {
         IsLoading = false;
      }
   }

   /// <summary>
   /// Unsubscribing first means the discarded hunks can no longer call OnHunkChoiceChanged.
   /// HasConflictHunks is raised by hand because it is computed from Hunks.Count.
   /// </summary>
   private void ClearHunks()
   {
      foreach (var hunk in Hunks)
      {
         hunk.PropertyChanged -= OnHunkChoiceChanged;
      }

      Hunks.Clear();
      _parsed = null;
      SelectedHunk = null;
      OnPropertyChanged(nameof(HasConflictHunks));
   }

   private void RebuildHunks(string content)
   {
      ClearHunks();

      // The hunk objects come from the parsed file itself, so changing a hunk's Choice changes the
      // state that _parsed.Assemble reads.
      _parsed = ParsedConflictFile.Parse(content);
      foreach (var hunk in _parsed.Hunks)
      {
         hunk.PropertyChanged += OnHunkChoiceChanged;
         Hunks.Add(hunk);
      }

      SelectedHunk = Hunks.FirstOrDefault();
      OnPropertyChanged(nameof(HasConflictHunks));
   }

   private void OnHunkChoiceChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
   {
      if (e.PropertyName == nameof(ConflictHunkViewModel.Choice) && _parsed is not null)
      {
         // The whole result is rebuilt from the hunks. Any text set by UseOurs, UseTheirs, UseBoth
         // or AI suggest is replaced by the next hunk choice.
         ResultText = _parsed.Assemble();
      }
   }

   [RelayCommand]
   private void TakeHunkOurs(ConflictHunkViewModel? hunk)
   {
      if (hunk is not null)
      {
         hunk.Choice = ConflictChoice.Ours;
      }
   }

   [RelayCommand]
   private void TakeHunkTheirs(ConflictHunkViewModel? hunk)
   {
      if (hunk is not null)
      {
         hunk.Choice = ConflictChoice.Theirs;
      }
   }

   [RelayCommand]
   private void TakeHunkBoth(ConflictHunkViewModel? hunk)
   {
      if (hunk is not null)
      {
         hunk.Choice = ConflictChoice.Both;
      }
   }

   [RelayCommand]
   private void NextHunk()
   {
      if (Hunks.Count == 0)
      {
         return;
      }

      // With no hunk selected this lands on index 0, and at the last hunk it stays put rather than
      // wrapping. For example, with three hunks at index 2, Min(3, 2) keeps index 2.
      var index = SelectedHunk is null ? -1 : Hunks.IndexOf(SelectedHunk);
      SelectedHunk = Hunks[Math.Min(index + 1, Hunks.Count - 1)];
   }

   [RelayCommand]
   private void PrevHunk()
   {
      if (Hunks.Count == 0)
      {
         return;
      }

      // Starting from Count when nothing is selected makes the first step land on the last hunk;
      // at index 0 it stays on the first.
      var index = SelectedHunk is null ? Hunks.Count : Hunks.IndexOf(SelectedHunk);
      SelectedHunk = Hunks[Math.Max(index - 1, 0)];
   }

   partial void OnSelectedFileChanged(ConflictedFileViewModel? value)
   {
      // The reset runs synchronously before any awaiting, so the panes never show the previous
      // file's text. Clearing _loadedFile blocks MarkResolved until the new load finishes.
      SelectedAccessFailed = false;
      _loadedFile = null;
      ErrorMessage = null;
      OursText = string.Empty;
      TheirsText = string.Empty;
      BaseText = string.Empty;
      ResultText = string.Empty;
      ClearHunks();
      AiSuggestCommand.NotifyCanExecuteChanged();

      if (value is null)
      {
         return;
      }

      // Blocked files never load stages; their reason is shown as the error instead.
      if (value.IsBlocked)
      {
         ErrorMessage = value.BlockedReason;
         return;
      }

      // The load is not awaited; LoadStagesAsync catches its own exceptions, and the selection
      // checks inside it drop stale results.
      _ = LoadStagesAsync(value);
   }

   private async Task LoadStagesAsync(ConflictedFileViewModel file)
   {
      try
      {
         using var scope = _scopeFactory.CreateScope();
         var conflicts = scope.ServiceProvider.GetRequiredService<IConflictService>();

         // A stage that comes back null is shown as an empty pane.
         var ours = await conflicts.GetStageAsync(_worktreeId, file.Path, ConflictStage.Ours) ?? string.Empty;
         var theirs = await conflicts.GetStageAsync(_worktreeId, file.Path, ConflictStage.Theirs) ?? string.Empty;
         var basis = await conflicts.GetStageAsync(_worktreeId, file.Path, ConflictStage.Base) ?? string.Empty;

         // Binary content is never rendered; textual files fall back to the ours side
         // when the working file can't be read.
         var fileContent = file.IsTextual
            ? await conflicts.ReadWorkingFileAsync(_worktreeId, file.Path) ?? ours
            : string.Empty;

         if (!ReferenceEquals(SelectedFile, file))
         {
            return;   // selection moved on while the stages loaded
         }

         OursText = ours;
         TheirsText = theirs;
         BaseText = basis;
         ResultText = fileContent;
         // This is set only after every pane is filled, which is what MarkResolved checks before
         // writing ResultText.
         _loadedFile = file;

         if (file.IsTextual)
         {
            // Hunks are parsed from the working file content, not from the stage texts.
            RebuildHunks(fileContent);
         }
         else
         {
            ClearHunks();
         }
      }
      catch (Exception ex)
      {
         // Failures for a file that is no longer selected are ignored, so they cannot flag the new
         // selection.
         if (ReferenceEquals(SelectedFile, file))
         {
            SelectedAccessFailed = true;
            ErrorMessage = ex.Message;
         }
      }
   }

   [RelayCommand]
   private void UseOurs()
   {
      if (!IsTextualSelected)
      {
         return;
      }

      ResultText = OursText;
   }

   [RelayCommand]
   private void UseTheirs()
   {
      if (!IsTextualSelected)
      {
         return;
      }

      ResultText = TheirsText;
   }

   [RelayCommand]
   private void UseBoth()
   {
      if (!IsTextualSelected)
      {
         return;
      }

      // A newline is inserted only when ours is non-empty and lacks a trailing one. For example,
      // "a" and "b" give "a\nb", "a\n" and "b" give "a\nb", and "" and "b" give "b".
      var separator = OursText.EndsWith('\n') || OursText.Length == 0 ? string.Empty : "\n";
      ResultText = OursText + separator + TheirsText;
   }

   [RelayCommand(CanExecute = nameof(IsAiSuggestEnabled))]
   private async Task AiSuggestAsync(CancellationToken cancellationToken)
   {
      // This repeats the textual check because the command can still be invoked while CanExecute
      // is stale.
      if (!IsTextualSelected)
      {
         return;
      }

      IsAiBusy = true;
      ErrorMessage = null;

      try
      {
         using var scope = _scopeFactory.CreateScope();
         var ai = scope.ServiceProvider.GetRequiredService<IConflictAiAssistant>();

         var file = SelectedFile!;
         var conflicts = scope.ServiceProvider.GetRequiredService<IConflictService>();
         _ = await conflicts.ReadWorkingFileAsync(_worktreeId, file.Path, cancellationToken) ?? string.Empty;
         // Stages are re-read from the service rather than taken from the panes, and each read is
         // cancellable.
         var basis = await conflicts.GetStageAsync(_worktreeId, file.Path, ConflictStage.Base, cancellationToken) ?? string.Empty;
         var ours = await conflicts.GetStageAsync(_worktreeId, file.Path, ConflictStage.Ours, cancellationToken) ?? string.Empty;
         var theirs = await conflicts.GetStageAsync(_worktreeId, file.Path, ConflictStage.Theirs, cancellationToken) ?? string.Empty;

         // If the selection moved during the reads, the AI is never called.
         if (!ReferenceEquals(SelectedFile, file))
         {
            return;
         }

         var result = await ai.SuggestResolutionAsync(file.Path, basis, ours, theirs, cancellationToken);
         // A suggestion that arrives after the selection changed is discarded.
         if (ReferenceEquals(SelectedFile, file))
         {
            ResultText = result;
         }
      }
      catch (Exception ex)
      {
         ErrorMessage = "Couldn't suggest a resolution. Resolve the conflict manually or try again. " + ex.Message;
      }
      finally
      {
         IsAiBusy = false;
         // IsAiBusy does not notify the command on its own, so CanExecute is refreshed here after
         // the flag drops.
         AiSuggestCommand.NotifyCanExecuteChanged();
      }
   }

   [RelayCommand]
   private async Task MarkResolvedAsync(CancellationToken cancellationToken)
   {
      // Requiring _loadedFile to match keeps the cleared, still-loading ResultText from being
      // written over the file.
      if (!IsTextualSelected || !ReferenceEquals(_loadedFile, SelectedFile))
      {
         return;
      }

      ErrorMessage = null;

      try
      {
         using var scope = _scopeFactory.CreateScope();
         var conflicts = scope.ServiceProvider.GetRequiredService<IConflictService>();

         var resolvedFile = SelectedFile!;
         await conflicts.WriteResolvedAsync(_worktreeId, resolvedFile.Path, ResultText, cancellationToken);

         // The index is taken before removal so the next file takes the resolved one's place. For
         // example, resolving b in a, b, c selects c, while resolving c selects b via Min(2, 1).
         // Max guards a -1 from IndexOf.
         var index = Math.Max(0, Files.IndexOf(resolvedFile));
         Files.Remove(resolvedFile);
         SelectedFile = Files.Count == 0 ? null : Files[Math.Min(index, Files.Count - 1)];
      }
      catch (Exception ex)
      {
         ErrorMessage = ex.Message;
      }
   }

   [RelayCommand]
   private async Task ContinueAsync(CancellationToken cancellationToken)
   {
      IsContinueBusy = true;
      ErrorMessage = null;

      try
      {
         // -1 means no reload; each of the three conflict exceptions sets its own code, and all
         // three lead to the same reload below.
         var reload = -1;

         try
         {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IConflictService>().ContinueAsync(_worktreeId, cancellationToken);
            // True tells the owner that the operation was continued successfully.
            RequestClose?.Invoke(true);
         }
         catch (GitMergeConflictException)
         {
            reload = 0;
         }
         catch (GitRebaseConflictException)
         {
            reload = 1;
         }
         catch (GitCherryPickConflictException)
         {
            reload = 2;
         }
         catch (Exception ex)
         {
            // Any other failure keeps the dialog open with the message and does not reload.
            ErrorMessage = ex.Message;
         }

         // A later sequence step stopped on new conflicts — reload in place.
         switch (reload)
         {
            case 0:
            case 1:
            case 2:
               // The reload runs inside the outer try, so IsContinueBusy stays true until the new
               // conflict set is shown.
               await LoadAsync(cancellationToken);
               break;
         }
      }
      finally
      {
         IsContinueBusy = false;
      }
   }

   [RelayCommand]
   private async Task AbortAsync(CancellationToken cancellationToken)
   {
      // The confirmation scope is disposed before the abort runs. A declined prompt returns before
      // any busy flag or error is touched.
      using (var confirmScope = _scopeFactory.CreateScope())
      {
         var confirmDialog = confirmScope.ServiceProvider.GetRequiredService<IConfirmDialogService>();
         if (!await confirmDialog.ConfirmAbortOperationAsync(Operation))
         {
            return;
         }
      }

      IsAbortBusy = true;
      ErrorMessage = null;

      try
      {
         using var scope = _scopeFactory.CreateScope();
         await scope.ServiceProvider.GetRequiredService<IConflictService>().AbortAsync(_worktreeId, cancellationToken);
         // Reports false, the same as a plain close, because nothing was continued.
         RequestClose?.Invoke(false);
      }
      catch (Exception ex)
      {
         ErrorMessage = ex.Message;
      }
      finally
      {
         IsAbortBusy = false;
      }
   }

   [RelayCommand]
   private void Close()
   {
      // Closes without continuing or aborting, so the operation stays in progress.
      RequestClose?.Invoke(false);
   }
}
