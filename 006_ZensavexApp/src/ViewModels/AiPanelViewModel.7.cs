using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Application.Services;

namespace Zensavex.App.ViewModels;

public partial class AiPanelViewModel : ViewModelBase
{
    /// <summary>Per-tab memory: which panel was open, and for Document tabs,
    /// which file.</summary>
    private readonly partial struct WorkspaceTabMemory : IEquatable<WorkspaceTabMemory>
    {
        public bool SkillsOpened
        {
            get => ezh;
            init => ezh = value;
        }

        public string? DocumentPath
        {
            get => ezi;
            init => ezi = value;
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append("WorkspaceTabMemory { ");
            // Always true, so a space is always written before the closing brace.
            if (PrintMembers(builder))
                builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            // Field order here matches the Deconstruct order.
            builder.Append("Tab = ").Append(Tab.ToString());
            builder.Append(", GitOpened = ").Append(GitOpened.ToString());
            builder.Append(", SkillsOpened = ").Append(SkillsOpened.ToString());
            builder.Append(", DocumentPath = ").Append((object?)DocumentPath);
            return true;
        }

        public static bool operator ==(WorkspaceTabMemory left, WorkspaceTabMemory right)
            => left.Equals(right);

        public static bool operator !=(WorkspaceTabMemory left, WorkspaceTabMemory right)
            => !(left == right);

        public override int GetHashCode()
        {
            var hash = EqualityComparer<WorkspaceTab>.Default.GetHashCode(ezf);
            // Same multiply-and-add mixing a compiler-generated record uses, which keeps equal
            // values hashing equally across all four fields.
            hash = hash * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(ezg);
            hash = hash * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(ezh);
            // The null-forgiving operator only silences the warning; the default comparer hashes a
            // null path as zero, so memories without a document still hash consistently.
            hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(ezi!);
            return hash;
        }

        public override bool Equals(object? obj)
            => obj is WorkspaceTabMemory other && Equals(other);

        public bool Equals(WorkspaceTabMemory other)
            => EqualityComparer<WorkspaceTab>.Default.Equals(ezf, other.ezf)
               && ezg == other.ezg
               && ezh == other.ezh
               && string.Equals(ezi, other.ezi);

        public void Deconstruct(out WorkspaceTab Tab, out bool GitOpened, out bool SkillsOpened, out string? DocumentPath)
        {
            Tab = this.Tab;
            GitOpened = this.GitOpened;
            SkillsOpened = this.SkillsOpened;
            DocumentPath = this.DocumentPath;
        }
    }

    private sealed class SpeculationHandle
    {
        public required Guid RepositoryId { get; init; }
        public string? BaseBranch { get; init; }
        public Guid? ClaudeProfileId { get; init; }
        public string? ClaudeConfigDir { get; init; }
        /// <summary>
        /// Always set; Worktree stays null until this task's result is stored.
        /// </summary>
        public required Task<SpeculativeTerminalWorktree> Creation { get; init; }
        public SpeculativeTerminalWorktree? Worktree { get; set; }
        public SpeculationStatus Status { get; set; }
    }

    public sealed record TerminalTabExit(
        string Directory,
        string TabKey,
        bool IsPrimary = false);

    /// <summary>
    /// AtUtc lets interrupts for the same tab be told apart by time.
    /// </summary>
    public sealed record AgentInterruptKey(string TabKey, DateTime AtUtc);

    public sealed record PrimarySessionTitle(string Directory, string Title);

    /// <summary>Pending startup delivery for a new primary workspace terminal.</summary>
    public sealed record StartupDeliveryRequest(
        string Directory,
        string Command,
        string Prompt,
        string? PromptLaunchId = null,
        string? ArgumentCommand = null,
        bool SubmitTypedPrompt = false)
    {
        /// <summary>
        /// Mutable on an otherwise immutable record, so marking delivery never changes the
        /// request's identity in a collection, though it does change value equality.
        /// </summary>
        public bool Delivered { get; set; }
    }

    public sealed class EnterDeliveryRequest(string directory, string tabKey)
    {
        public string Directory { get; } = directory;
        public string TabKey { get; } = tabKey;
        /// <summary>
        /// Reference equality as a class, so two requests for the same tab stay distinct.
        /// </summary>
        public bool Delivered { get; set; }
    }

    public sealed class CommandDeliveryRequest(
        string directory,
        string tabKey,
        string command)
    {
        public string Directory { get; } = directory;
        public string TabKey { get; } = tabKey;
        public string Command { get; } = command;
        public bool Delivered { get; set; }
    }

    private sealed record AgentStepSession(
        string HarnessKind,
        string? ClaudeConfigDir);

    /// <summary>A prepared folder session awaiting first start.</summary>
    private sealed record PreparedFolderLaunch(
        FolderSessionPreparationViewModel Preparation,
        FolderSessionCreated Created,
        CreateWorkspaceDialogResult Choices,
        TerminalStartup Startup,
        bool WriteCloudChoice = true);

    private sealed partial class CallerContextProgress<T>(Action<T> handler) : IProgress<T>
    {
        /// <summary>
        /// Nullable and mutable so the handler can be dropped later without replacing the progress
        /// instance.
        /// </summary>
        private Action<T>? _handler = handler;
        /// <summary>
        /// Captured once, when the instance is constructed, so progress reports go back to
        /// whichever context created it; it is null when construction runs without a
        /// synchronization context.
        /// </summary>
        private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    }
}
