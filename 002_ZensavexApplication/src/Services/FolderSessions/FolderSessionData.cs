using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Domain.Entities;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using System.Text.Json;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>
/// One reading of the Zensavex data folder a manager call is about.
/// <see cref="Canonical"/> is what the Zensavex data folder really is on disk; <see cref="Raw"/> is
/// the string Zensavex opened it by. Over a symbolic link the two differ, and a session folder is
/// written where the OS resolved the path, while Zensavex addresses it by the raw spelling. Recovery
/// has to sweep the folder by both spellings or it misses everything written through the link.
/// </summary>
internal sealed record FolderSessionDataRoot(string Raw, string Canonical)
{
    /// <summary>The canonical folder sessions live under.</summary>
    public string SessionsRoot => FolderSessionLayout.Root(Canonical);

    /// <summary>
    /// The folders sessions must be swept under, canonical first. The raw folder is included
    /// when its spelling differs from the canonical one.
    /// </summary>
    public IReadOnlyList<string> SessionsRoots
    {
        get
        {
            var canonical = SessionsRoot;
            var raw = FolderSessionLayout.Root(Raw);
            // When the raw path resolves to the same folder as the canonical one, only one root is
            // returned, so a sweep never visits the same folder twice and never counts a session
            // twice.
            return RepositoryHelpers.PathComparer.Equals(canonical, raw) ? [canonical] : [canonical, raw];
        }
    }

    /// <summary>
    /// The spellings rows naming the data folder are read by: the canonical one, and the raw one
    /// when it differs.
    /// </summary>
    public IReadOnlyList<string> Spellings =>
        !RepositoryHelpers.PathComparer.Equals(Canonical, Raw) ? [Canonical, Raw] : [Canonical];

    /// <summary>Reads the canonical spelling, following any link in a missing folder's own parents.</summary>
    public static FolderSessionDataRoot Resolve(IFolderFileSystem fileSystem, string dataRoot)
    {
        var raw = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataRoot));
        string canonical;
        try
        {
            // Canonicalize needs the path to exist. A data folder that has not been created yet
            // raises FileNotFoundException here, and that is the case the catch below handles.
            canonical = fileSystem.Canonicalize(raw);
        }
        catch (FileNotFoundException)
        {
            // Nothing exists to resolve yet, but a link in an ancestor still changes where it will
            // be created. ResolveForContainment resolves through those.
            canonical = fileSystem.ResolveForContainment(raw);
        }

        // Both spellings are trimmed of a trailing separator. Without that, "/data/" and "/data"
        // would compare as different spellings, and the roots would be listed and swept twice.
        return new(raw, Path.TrimEndingDirectorySeparator(canonical));
    }

    /// <summary>A spelling taken as stated, for tests and readings with no filesystem to resolve against.</summary>
    public static FolderSessionDataRoot Lexical(string dataRoot)
    {
        var raw = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataRoot));
        // With no filesystem to ask, the raw spelling is taken as the canonical one too.
        // SessionsRoots and Spellings then hold a single entry each.
        return new(raw, raw);
    }
}

/// <summary>
/// A folder session is held: Zensavex is running an operation on it, or another window holds it.
/// </summary>
public sealed class FolderSessionBusyException(
    FolderSessionBusyReason reason,
    FolderSessionLeasePurpose? purpose,
    int? ownerPid = null)
    : InvalidOperationException(MessageFor(reason, purpose))
{
    /// <summary>Whether Zensavex is running the session or another window is.</summary>
    public FolderSessionBusyReason Reason { get; } = reason;

    /// <summary>What Zensavex is running, when it is running.</summary>
    public FolderSessionLeasePurpose? Purpose { get; } = purpose;

    /// <summary>The process that holds the lease, when another window holds it.</summary>
    public int? OwnerPid { get; } = ownerPid;

    /// <summary>
    /// Built here so the command layer presents what it may say without reading anything into it.
    /// </summary>
    private static string MessageFor(FolderSessionBusyReason reason, FolderSessionLeasePurpose? purpose) =>
        reason == FolderSessionBusyReason.HeldElsewhere
            ? "This folder session is open in another Zensavex window. Finish there, or close that window, and try again."
            : purpose switch
            {
                FolderSessionLeasePurpose.Prepare => "This folder session is still being prepared. Try again in a moment.",
                FolderSessionLeasePurpose.Apply => "Changes are being brought back from this folder session. Try again in a moment.",
                FolderSessionLeasePurpose.Cleanup => "This folder session is being removed.",
                FolderSessionLeasePurpose.Recover => "This folder session is being recovered. Try again in a moment.",
                _ => "This folder session is busy. Try again in a moment.",
            };
}

/// <summary>
/// A folder session's own record cannot be trusted and has been left where it is.
/// </summary>
public sealed class FolderSessionManifestException(FolderSessionManifestProblem problem) : InvalidOperationException(MessageFor(problem))
{
    /// <summary>Which of the manifest's readings failed.</summary>
    public FolderSessionManifestProblem Problem { get; } = problem;

    /// <summary>
    /// The last arm also covers Foreign and Tampered, which Validate reports, so both of them get
    /// the message saying the record doesn't match the session.
    /// </summary>
    private static string MessageFor(FolderSessionManifestProblem problem) => problem switch
    {
        FolderSessionManifestProblem.Missing =>
            "This folder session's record is missing, so Zensavex won't change it. Its files are left where they are.",
        FolderSessionManifestProblem.Unreadable =>
            "This folder session's record can't be read, so Zensavex won't change it. Its files are left where they are.",
        FolderSessionManifestProblem.NewerSchema =>
            "This folder session was made by a newer version of Zensavex. Update Zensavex to work with it.",
        FolderSessionManifestProblem.OtherPlatform =>
            "This folder session was made on another operating system, so Zensavex won't change it here.",
        _ => "This folder session's record doesn't match the session, so Zensavex won't change it. Its files are left where they are.",
    };
}

/// <summary>
/// No folder session has this id.
/// </summary>
public sealed class FolderSessionNotFoundException(Guid sessionId) : InvalidOperationException("This folder session no longer exists.")
{
    /// <summary>The id that was asked for.</summary>
    public Guid SessionId { get; } = sessionId;
}

/// <summary>
/// Creating a session named a folder the store does not hold.
/// </summary>
public sealed class FolderNotFoundException(Guid folderId) : InvalidOperationException("This folder is no longer in Zensavex.")
{
    /// <summary>The id that was asked for.</summary>
    public Guid FolderId { get; } = folderId;
}

/// <summary>
/// The folder Zensavex was asked to use is not a folder Zensavex will use.
/// </summary>
public sealed class FolderRejectedException(FolderRejection rejection) : InvalidOperationException(MessageFor(rejection))
{
    /// <summary>Why the folder was rejected.</summary>
    public FolderRejection Rejection { get; } = rejection;

    /// <summary>The message. Exposed so the command layer says the same.</summary>
    public static string MessageFor(FolderRejection rejection) => rejection switch
    {
        FolderRejection.Missing => "The folder doesn't exist.",
        FolderRejection.NotADirectory => "That isn't a folder.",
        FolderRejection.Unreadable => "Zensavex can't read this folder. On macOS, check that Zensavex is allowed to access it in System Settings → Privacy & Security.",
        FolderRejection.FileSystemRoot => "Pick a folder, not a whole drive.",
        FolderRejection.ContainsZensavexData => "This folder contains Zensavex's own data, which a folder session would copy into itself. Pick a folder inside it instead.",
        FolderRejection.InsideZensavexData => "This folder is part of Zensavex's own data.",
        FolderRejection.GitEntryUnrecognized => "This folder has a .git entry that Git doesn't recognize as a repository.",
        FolderRejection.InsideGitDir => "This folder is inside Git's internal data.",
        FolderRejection.AddConsentMismatch => "The folder changed after you chose it. Add it again.",
        FolderRejection.MissingFilesystemFacts => "Zensavex couldn't read enough about this folder to add it.",
        _ => "Git reports this folder in a way Zensavex doesn't recognize.",
    };
}

/// <summary>
/// The folder is a repository, or sits inside one, so Zensavex refuses to use it as a plain folder.
/// </summary>
public sealed class FolderIsRepositoryException(string repositoryPath, bool insideRepository)
    : InvalidOperationException(insideRepository
        ? "This folder is inside a Git repository. Add the repository instead, or choose to use the folder as a plain folder."
        : "This folder is a Git repository. Add it as a repository instead.")
{
    /// <summary>The repository the folder is, or is inside.</summary>
    public string RepositoryPath { get; } = repositoryPath;

    /// <summary>True when the folder is inside the repository rather than being it.</summary>
    public bool IsInsideRepository { get; } = insideRepository;
}

/// <summary>
/// There are other sessions and the caller did not say what happens to them.
/// </summary>
public sealed class FolderHasSessionsException(int sessionCount)
    : InvalidOperationException("This folder still has folder sessions. Discard them first.")
{
    public int SessionCount { get; } = sessionCount;
}

/// <summary>
/// Preparing a folder session failed. <see cref="Failure"/> is what the command layer reads:
/// one failure is the same way to say it whichever step it came from.
/// </summary>
public sealed class FolderSessionPreparationException : InvalidOperationException
{
    /// <summary>What stands between a failure's own sentence and git's words.</summary>
    internal const string GitDetailLead = " Git said:";

    /// <summary>
    /// The public constructor always uses the failure's standard sentence. Only WithGitDetail
    /// reaches the private constructor to supply a longer message.
    /// </summary>
    public FolderSessionPreparationException(FolderPreparationFailure failure, string? relativePath = null, Exception? inner = null)
        : this(failure, relativePath, MessageFor(failure), inner)
    {
    }

    private FolderSessionPreparationException(FolderPreparationFailure failure, string? relativePath, string message, Exception? inner)
        : base(message, inner)
    {
        Failure = failure;
        RelativePath = relativePath;
    }

    /// <summary>Which step failed. The command layer reads this rather than matching on the type.</summary>
    public FolderPreparationFailure Failure { get; }

    /// <summary>The session-relative path of what it was doing with one file, when it was.</summary>
    public string? RelativePath { get; }

    /// <summary>
    /// True when what was in progress could not be made whole here, so the session was left
    /// recoverable and <see cref="SessionId"/> names it.
    /// </summary>
    public bool LeftNeedsRecovery { get; internal set; }

    /// <summary>The session an attempt left behind, when it left one. See <see cref="LeftNeedsRecovery"/>.</summary>
    public Guid? SessionId { get; internal set; }

    /// <summary>
    /// A failure that ran a git command, appending what git said so the user sees the cause
    /// rather than the fact. Only the failures whose message is merely that a step did not
    /// happen carry git's words; one whose message already says what the user can do is built
    /// with <see cref="FolderSessionPreparationException(FolderPreparationFailure, string?, Exception?)"/>
    /// without them. <paramref name="inner"/> must be git's own failure, kept for diagnostics.
    /// </summary>
    public static FolderSessionPreparationException WithGitDetail(
        FolderPreparationFailure failure, string? relativePath, Exception inner)
    {
        // The inner exception is required, because its Message provides git's words and it is kept
        // for diagnostics.
        ArgumentNullException.ThrowIfNull(inner);
        // Only failures listed in GitDetailFailures may carry git's words. Asking for detail on
        // any other failure is a programming error and throws here.
        if (!GitDetailFailures.Contains(failure))
        {
            throw new ArgumentException("This failure never carries git's words.", nameof(failure));
        }

        // The words carry git's own trailing whitespace and newline.
        var detail = inner.Message.Trim();
        // When git's message is empty after trimming, the plain message is used, so the text never
        // ends in " Git said:" with nothing after it. For example, WorktreeAddFailed with "fatal:
        // x\n" becomes "Git couldn't create the session's copy of a repository in the folder. Git
        // said: fatal: x".
        return detail.Length != 0
            ? new(failure, relativePath, GitDetailPrefix(failure) + " " + detail, inner)
            : new(failure, relativePath, inner);
    }

    /// <summary>
    /// The sentence a failure's <see cref="MessageFor"/> ends where git's words begin, so a
    /// reader can tell what the failure means without them.
    /// </summary>
    internal static string GitDetailPrefix(FolderPreparationFailure failure) =>
        MessageFor(failure) + GitDetailLead;

    /// <summary>The message for a failure, phrased for the person.</summary>
    public static string MessageFor(FolderPreparationFailure failure) => failure switch
    {
        FolderPreparationFailure.SourceChanged => "The folder changed after Zensavex scanned it. Scan it again, then create the session.",
        FolderPreparationFailure.DirtyNotAcknowledged => "Some repositories in the folder have uncommitted changes. Choose to start them from their last commit, or cancel.",
        FolderPreparationFailure.UnbornRepository => "A repository in the folder has no commits yet, so a session can't start from it. Commit something first, or exclude it.",
        FolderPreparationFailure.RegistrationMismatch => "Zensavex couldn't add a repository in the folder as the scan found it. Scan the folder again.",
        FolderPreparationFailure.BranchExists => "The branch Zensavex chose for a repository in the folder already exists. Try creating the session again.",
        FolderPreparationFailure.WorktreeAddFailed => "Git couldn't create the session's copy of a repository in the folder.",
        FolderPreparationFailure.WorktreeNotListed => "Git doesn't list the session's copy of a repository where Zensavex created it.",
        FolderPreparationFailure.TargetPathCollision => "Something was already in the session where Zensavex was about to copy a file. Try creating the session again.",
        FolderPreparationFailure.CopyFailed => "Zensavex couldn't copy a file from the folder into the session.",
        FolderPreparationFailure.FileChangedDuringCopy => "A file kept changing while Zensavex copied it. Close the program writing it, or exclude it, and try again.",
        FolderPreparationFailure.LinkCreationFailed => "Zensavex couldn't recreate a link from the folder in the session. On Windows, turn on Developer Mode, or exclude the link.",
        FolderPreparationFailure.Cancelled => "Creating the folder session was cancelled.",
        FolderPreparationFailure.ScanBlocked => "Something in the folder blocks a session. Exclude it or fix it, then scan the folder again.",
        FolderPreparationFailure.SizeNotConfirmed => "This folder is large. Confirm its size to create the session.",
        FolderPreparationFailure.Unexpected => "Something went wrong while Zensavex prepared the folder session.",
        FolderPreparationFailure.SnapshotFailed => "Zensavex couldn't record the folder's loose files to review the session's changes against.",
        _ => "Zensavex couldn't prepare the folder session.",
    };

    /// <summary>
    /// The failures whose message is merely that a step did not happen, so git's words add the
    /// reason.
    /// </summary>
    internal static readonly IReadOnlyList<FolderPreparationFailure> GitDetailFailures =
    [
        FolderPreparationFailure.SourceChanged,
        FolderPreparationFailure.RegistrationMismatch,
        FolderPreparationFailure.WorktreeAddFailed,
        FolderPreparationFailure.WorktreeNotListed,
    ];
}

/// <summary>
/// A session operation refused the session by phase.
/// </summary>
public sealed class FolderSessionRefusedException(FolderSessionRefusal refusal) : InvalidOperationException(MessageFor(refusal))
{
    /// <summary>Why the session was refused. The command layer reads this rather than matching on the type.</summary>
    public FolderSessionRefusal Refusal { get; } = refusal;

    // One sentence per refusal, phrased for the person, so a view shows the reason instead of
    // the name of this type.
    public static string MessageFor(FolderSessionRefusal refusal) => refusal switch
    {
        FolderSessionRefusal.NotFound => "This folder session no longer exists.",
        FolderSessionRefusal.Preparing => "This folder session is still being prepared. Wait for it to finish.",
        FolderSessionRefusal.Applying => "Changes are being brought back from this folder session. Wait for that to finish.",
        FolderSessionRefusal.NeedsRecovery => "This folder session needs your attention first. Open it to recover it, or confirm that you want to discard it.",
        FolderSessionRefusal.Discarded => "This folder session was discarded.",
        FolderSessionRefusal.Running => "The agent of this folder session is running in another Zensavex window.",
        FolderSessionRefusal.Busy => "Zensavex is busy with this folder session. Try again in a moment.",
        FolderSessionRefusal.ManifestProblem => "Zensavex can't trust this folder session's record, so it won't change the session.",
        FolderSessionRefusal.ManifestReadable => "Zensavex can still read this folder session's record. Discard the session instead.",
        _ => "Zensavex won't do that with this folder session right now.",
    };
}

/// <summary>
/// Bringing work back refused one repository's copy.
/// </summary>
public sealed class FolderSessionGroupBlockedException(RepoGroupBlock block) : InvalidOperationException(MessageFor((block ?? throw new ArgumentNullException(nameof(block))).Kind))
{
    /// <summary>What was wrong with the copy Zensavex checked.</summary>
    public RepoGroupBlock Block { get; } = block;

    /// <summary>Named from what the person can do, since this is what the command layer shows.</summary>
    public static string MessageFor(RepoGroupBlockKind kind) => kind switch
    {
        RepoGroupBlockKind.SessionState => "This folder session can't bring changes back right now.",
        RepoGroupBlockKind.SessionWorktreeMissing => "The session's worktree of this repository is missing.",
        RepoGroupBlockKind.SessionOperationInProgress => "A merge or rebase is in progress in the session's worktree of this repository. Finish it first.",
        RepoGroupBlockKind.SessionUnmerged => "There's an unresolved conflict in the session's worktree of this repository.",
        RepoGroupBlockKind.SessionDetached => "The session's worktree of this repository isn't on a branch.",
        RepoGroupBlockKind.NothingToMerge => "The session made no changes in this repository.",
        RepoGroupBlockKind.SessionChanged => "The agent committed again since you confirmed. Review the changes again.",
        RepoGroupBlockKind.RepositoryMissing => "This repository is no longer in Zensavex.",
        RepoGroupBlockKind.SourceCheckoutUntracked => "Zensavex no longer tracks the original checkout of this repository.",
        RepoGroupBlockKind.SourceChanged => "The original checkout is no longer the repository the session started from.",
        RepoGroupBlockKind.SourceDetached => "The original checkout isn't on a branch.",
        RepoGroupBlockKind.SourceBranchSwitched => "The original checkout is on another branch now. Switch it back to the branch the session started from to merge.",
        RepoGroupBlockKind.SourceBeganDetached => "The session started from a checkout that wasn't on a branch, so Zensavex can't merge it back.",
        RepoGroupBlockKind.SourceDirty => "The original checkout has uncommitted changes. Commit or stash them first.",
        RepoGroupBlockKind.SourceOperationInProgress => "A merge or rebase is in progress in the original checkout. Finish or abort it first.",
        RepoGroupBlockKind.PendingMerge => "A merge from this session is waiting for its conflicts to be resolved in the original checkout.",
        RepoGroupBlockKind.HistoryRewrittenNotConfirmed => "The original branch's history was rewritten since the session started. Confirm the merge to go ahead.",
        RepoGroupBlockKind.Unreadable => "Zensavex couldn't read what it needs to merge this repository. Try again in a moment.",
        _ => "This repository can't be merged right now.",
    };
}

/// <summary>
/// The workspace is a folder session's worktree and is reached through the folder session.
/// </summary>
public sealed class FolderSessionOwnsWorktreeException(string sessionRoot)
    : InvalidOperationException("This workspace is part of a folder session. Open the folder session to finish or discard it.")
{
    /// <summary>The session root that owns the workspace.</summary>
    public string SessionRoot { get; } = sessionRoot;
}

/// <summary>
/// A repository still has sessions and the caller did not say what happens to them.
/// </summary>
public sealed class FolderSessionUsesRepositoryException(int sessionCount)
    : InvalidOperationException("This repository is used by a folder session. Finish or discard the folder session before removing the repository.")
{
    public int SessionCount { get; } = sessionCount;
}

/// <summary>
/// The snapshot was already started for this session, so a fresh one can't be made over it.
/// </summary>
internal sealed class FolderSnapshotNotFreshException(SnapshotRepoStateKind state)
    : InvalidOperationException("The snapshot of the folder session's loose files was already started, so a fresh one can't be made over it.")
{
    /// <summary>The state the snapshot was found in.</summary>
    public SnapshotRepoStateKind State { get; } = state;
}

/// <summary>
/// Reading and writing the files a session's own record is made of.
/// </summary>
internal static partial class FolderSessionFiles
{
    // The largest manifest Zensavex reads into memory.
    internal const long MaxManifestBytes = 16L << 20;

    /// <summary>
    /// Writes the record, refusing one that belongs to another session or to another schema
    /// version. A first write creates the file; later writes replace it.
    /// </summary>
    public static void WriteManifest(FolderSessionPaths paths, FolderSessionManifest manifest, bool isFirstWrite, IFolderFileSystem fileSystem)
    {
        // Ordinal comparison is used because the key is compared exactly as it is spelled. A
        // manifest carrying another session's key is refused before anything is written.
        if (!string.Equals(manifest.SessionKey, paths.Key, StringComparison.Ordinal))
        {
            throw new ArgumentException("The manifest belongs to another folder session.", nameof(manifest));
        }

        // Only version 1 is written. ReadManifest rejects anything above 1 as NewerSchema and
        // anything below 1 as Unreadable, so a record written here always reads back as valid.
        if (manifest.SchemaVersion != 1)
        {
            throw new ArgumentException("Zensavex writes only the manifest format it knows.", nameof(manifest));
        }

        // Serialized before the file is touched, so values the codec cannot take fail here
        // rather than leaving a file that is not the record.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(manifest, FolderSessionJson.Manifest);
        // On the first write, overwrite is false, so an existing file at the manifest path is not
        // replaced. Every later write replaces the record whole.
        WriteDurably(paths.Manifest, bytes, overwrite: !isFirstWrite, fileSystem);
    }

    /// <summary>
    /// Lands bytes at a path whole and durably, with private permissions.
    /// </summary>
    internal static void WriteDurably(string target, byte[] content, bool overwrite, IFolderFileSystem fileSystem)
        => DurableFile.Write(target, content, overwrite, fileSystem, DurableFilePermissions.Private);

    /// <summary>
    /// Opens a record's bytes while sharing read, write, and delete, so an atomic write landing
    /// mid-read is never the thing a read dies of.
    /// </summary>
    internal static FileStream OpenShared(string path) => new(path, new FileStreamOptions
    {
        Mode = FileMode.Open,
        Access = FileAccess.Read,
        Share = FileShare.ReadWrite | FileShare.Delete,
    });

    public static ManifestReadResult ReadManifest(
        FolderSessionPaths paths,
        FolderSessionDataRoot dataRoot,
        IFolderFileSystem fileSystem,
        Guid? expectedSessionId = null)
    {
        byte[] bytes;
        try
        {
            using var stream = OpenShared(paths.Manifest);

            // The length is checked before any memory is granted.
            if (stream.Length > MaxManifestBytes)
            {
                return ManifestReadResult.Unreadable("The manifest is far too large to be one.");
            }

            // The buffer is sized from the length that was checked just above, so it is never
            // larger than MaxManifestBytes, which is 16 MiB (16L << 20 = 16,777,216 bytes).
            bytes = new byte[stream.Length];
            // ReadExactly throws if the stream ends before the buffer is full. A file that shrinks
            // while it is being read therefore lands in the IOException branch and is reported as
            // unreadable, not as a record cut short.
            stream.ReadExactly(bytes);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            // A missing file, or a missing session folder around it, is reported as Missing and
            // not as Unreadable. It gets a message of its own, and no reason string goes with it.
            return ManifestReadResult.Missing;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return ManifestReadResult.Unreadable("The manifest could not be read.");
        }

        int version;
        try
        {
            // The document is parsed only to find the version. Nothing is bound to
            // FolderSessionManifest until the version is known to be one this code understands.
            using var document = JsonDocument.Parse(bytes);
            // The root has to be a JSON object with a numeric schemaVersion that fits in an Int32.
            // A string such as "1", a fraction like 1.5, or a number too large for an Int32 all
            // fail this check.
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("schemaVersion", out var elementVersion) ||
                elementVersion.ValueKind != JsonValueKind.Number || !elementVersion.TryGetInt32(out version))
            {
                return ManifestReadResult.Unreadable("The manifest has no schema version.");
            }
        }
        catch (JsonException)
        {
            return ManifestReadResult.Unreadable("The manifest is not valid JSON.");
        }

        // The version is read before the rest of the record, and a newer manifest is reported
        // as one a newer Zensavex wrote rather than as one Zensavex cannot read.
        if (version > 1)
        {
            return ManifestReadResult.Rejected(
                FolderSessionManifestProblem.NewerSchema,
                "A newer Zensavex wrote the manifest.");
        }

        // Zero and negative versions are reported as Unreadable and not as NewerSchema, so
        // updating Zensavex is never offered as the way out for a version that was never written.
        if (version < 1)
        {
            return ManifestReadResult.Unreadable("The manifest's schema version is not one Zensavex ever wrote.");
        }

        FolderSessionManifest? manifest;
        try
        {
            // The options are the same ones WriteManifest serializes with, so a record Zensavex wrote
            // reads back in the same shape.
            manifest = JsonSerializer.Deserialize<FolderSessionManifest>(bytes, FolderSessionJson.Manifest);
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException or InvalidOperationException or ArgumentException)
        {
            return ManifestReadResult.Unreadable("The manifest does not have the manifest's shape.");
        }

        if (manifest is null)
        {
            // A JSON literal null at the root deserializes to null without throwing. This branch
            // exists to catch that case.
            return ManifestReadResult.Unreadable("The manifest is empty.");
        }

        return Validate(manifest, paths, dataRoot, fileSystem, expectedSessionId);
    }

    /// <summary>
    /// Checks a record before it is trusted: that it belongs to this session, was written on
    /// this platform, and has not been tampered with. Reports the first thing wrong with it.
    /// </summary>
    private static ManifestReadResult Validate(
        FolderSessionManifest manifest,
        FolderSessionPaths paths,
        FolderSessionDataRoot dataRoot,
        IFolderFileSystem fileSystem,
        Guid? expectedSessionId)
    {
        // The key has to match three things: the folder it was read from, the key derived from the
        // recorded id, and the id the caller expects when one is given. A manifest copied from
        // another session's folder therefore fails, even if its contents are intact on their own.
        if (manifest.SessionId == Guid.Empty ||
            !string.Equals(manifest.SessionKey, paths.Key, StringComparison.Ordinal) ||
            !string.Equals(manifest.SessionKey, FolderSession.SessionKeyFor(manifest.SessionId), StringComparison.Ordinal) ||
            expectedSessionId is { } expected && manifest.SessionId != expected)
        {
            return ManifestReadResult.Rejected(FolderSessionManifestProblem.Foreign, "The manifest belongs to another folder session.");
        }

        // The platform is checked after ownership, so a foreign record is always reported as
        // Foreign, even when it was also written on another platform.
        if (!string.Equals(manifest.Platform, FolderSessionManifest.CurrentPlatform, StringComparison.Ordinal))
        {
            return ManifestReadResult.Rejected(FolderSessionManifestProblem.OtherPlatform, "The manifest was written on another platform.");
        }

        // The tamper check runs last and only on a record that already belongs to this session on
        // this platform. Its reason string, when there is one, becomes the rejection's detail.
        var tampered = TamperedReason(manifest, paths, dataRoot, fileSystem);
        return tampered is null
            ? ManifestReadResult.Ok(manifest)
            : ManifestReadResult.Rejected(FolderSessionManifestProblem.Tampered, tampered);
    }

    /// <summary>
    /// Whether a recorded path names <paramref name="expected"/>. The paths are compared
    /// lexically first, and with links resolved when that fails.
    /// </summary>
    internal static bool SamePath(string recorded, string expected, IFolderFileSystem fileSystem)
    {
        // A relative or blank recorded path never matches. GetFullPath would otherwise anchor it
        // to the current directory, where it might match by accident.
        if (!IsFullPath(recorded))
        {
            return false;
        }

        // Lexical first, and without touching the disk, so a record of this very path never
        // fails to match because resolving it fails.
        if (SameLexicalPath(recorded, expected))
        {
            return true;
        }

        // Past the link: a record reaching the same folder through another spelling still names it.
        try
        {
            // Both sides go through ResolveForContainment and have their trailing separator
            // trimmed, so "/link/s" and "/real/s/" match when /link points at /real.
            return RepositoryHelpers.PathComparer.Equals(
                Path.TrimEndingDirectorySeparator(fileSystem.ResolveForContainment(recorded)),
                Path.TrimEndingDirectorySeparator(fileSystem.ResolveForContainment(expected)));
        }
        // Everything a resolution of either path can raise counts as no match.
        catch (Exception exception) when (exception is
            IOException or UnauthorizedAccessException or ArgumentException or PlatformNotSupportedException)
        {
            // A path that cannot be resolved counts as a different path, so a check built on
            // SamePath fails closed and does not throw.
            return false;
        }
    }

    internal static bool SameLexicalPath(string recorded, string expected)
    {
        try
        {
            // Only the recorded side is checked for being fully qualified. The expected path is
            // taken from Zensavex's own layout.
            return IsFullPath(recorded) && RepositoryHelpers.PathComparer.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(recorded)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(expected)));
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Whether a path is fully qualified. GetFullPath makes any spelling absolute, so a relative
    /// path would otherwise pass the comparisons.
    /// </summary>
    private static bool IsFullPath(string path) => !string.IsNullOrWhiteSpace(path) && Path.IsPathFullyQualified(path);
}
