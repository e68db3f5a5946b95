/*
 * Nested types of AiPanelViewModel that carry state between its other parts: a handle that tracks
 * a pending speculative worktree creation, small records that describe terminal tabs, interrupts
 * and session titles, request objects whose Delivered flag can be flipped after construction, and
 * private launch data. A progress adapter also records the synchronization context that was
 * current when it was built.
 */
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

    /// <summary>
    /// Identity and Claude settings are init-only, while Creation, Worktree and Status can be
    /// changed after construction.
    /// </summary>
    internal sealed class SpeculationHandle
    {
        public required Guid RepositoryId { get; init; }
        public string? BaseBranch { get; init; }
        public Guid? ClaudeProfileId { get; init; }
        public string? ClaudeConfigDir { get; init; }
        /// <summary>
        /// The null! initializer only silences the nullable warning, so Creation must be assigned
        /// before anything awaits it.
        /// </summary>
        public Task<SpeculativeTerminalWorktree> Creation { get; set; } = null!;
        public SpeculativeTerminalWorktree? Worktree { get; set; }
        public SpeculationStatus Status { get; set; }
    }

    public sealed record TerminalTabExit(
        string Directory,
        string TabKey,
        bool IsPrimary = false);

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
        /// The record's generated equality covers this mutable flag too, so setting Delivered
        /// changes Equals and GetHashCode results.
        /// </summary>
        public bool Delivered { get; set; }
    }

    /// <summary>
    /// Unlike the records above, this is a plain class, so two requests with the same values still
    /// compare unequal.
    /// </summary>
    public sealed class EnterDeliveryRequest(string directory, string tabKey)
    {
        public string Directory { get; } = directory;
        public string TabKey { get; } = tabKey;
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
        private Action<T>? _handler = handler;
        /// <summary>
        /// Captured from the constructing thread at construction time, and null when that thread
        /// has no synchronization context.
        /// </summary>
        private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    }
}
