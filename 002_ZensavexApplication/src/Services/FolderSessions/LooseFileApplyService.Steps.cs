using System.Security.Cryptography;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.FolderSessions;
using Zensavex.Domain.Interfaces;
using Zensavex.Domain.ValueObjects;

namespace Zensavex.Application.Services.FolderSessions;

// The steps of an apply that the other parts of this class call and no part defines: checking the batch
// again under the lease and planning it, carrying out one planned operation on the anchored source, and
// reading one side's fingerprint.
internal sealed partial class LooseFileApplyService
{
    /// <summary>
    /// Whether a session link's target stays inside the folder, read from the link's own place: null for
    /// anything that is not a link.
    /// </summary>
    private static LinkTargetSafety? LinkSafetyOf(string relativePath, LooseObjectFingerprint fingerprint)
    {
        if (fingerprint.Type is not (FolderObjectType.Symlink or FolderObjectType.Junction)
            || fingerprint.LinkTarget is not { } target)
            return null;
        if (target.Length == 0 || target.StartsWith('/') || target.StartsWith('\\') || Path.IsPathRooted(target))
            return LinkTargetSafety.EscapesRoot;

        // The depth below the folder the link's target reaches, walked from the link's parent.
        var depth = LooseApplyOp.ParentOf(relativePath) is { Length: > 0 } parent ? LooseApplyOp.DepthOf(parent) : 0;
        foreach (var part in target.Split('/', '\\'))
        {
            if (part is "" or ".") continue;
            depth += part == ".." ? -1 : 1;
            if (depth < 0) return LinkTargetSafety.EscapesRoot;
        }
        return LinkTargetSafety.InsideRoot;
    }

    private sealed partial class Run
    {
        private static LinkTargetSafety? LinkSafety(string relativePath, LooseObjectFingerprint fingerprint) =>
            LinkSafetyOf(relativePath, fingerprint);

        /// <summary>What stands at <paramref name="rel"/> on one side, its bytes hashed through the hash cache.</summary>
        private async Task<(LooseObjectFingerprint Fingerprint, FolderEntryStat Stat)> FingerprintAsync(
            IFolderTree tree, LooseHashSide side, string rel)
        {
            var stat = tree.Inspect(rel);
            switch (stat.Kind)
            {
                case FolderObjectType.None:
                    return (LooseObjectFingerprint.Absent, stat);
                case FolderObjectType.Directory:
                    return (DirectoryFingerprint, stat);
                case FolderObjectType.Symlink or FolderObjectType.Junction:
                    return (new LooseObjectFingerprint(stat.Kind, 0, null, null, stat.LinkTarget), stat);
                case FolderObjectType.File or FolderObjectType.ExecutableFile when !stat.IsCloudPlaceholder:
                    var sha = await HashAsync(tree, side, rel, stat);
                    int? mode = OperatingSystem.IsWindows() ? null : stat.UnixMode & UnixPermissionBits;
                    return (new LooseObjectFingerprint(stat.Kind, stat.Size, sha, mode, null), stat);
                default:
                    return (OtherFingerprint, stat);
            }
        }
    }

    private sealed partial class ApplyRun
    {
        private static FolderSessionManifest RolledBackManifest(FolderSessionManifest manifest) =>
            manifest with { ActiveApply = null };

        /// <summary>The apply stays named in the manifest, so recovery finds its plan and copies.</summary>
        private static FolderSessionManifest NeedsRecoveryManifest(FolderSessionManifest manifest) => manifest;

        /// <summary>
        /// Checks the batch again under the lease, exactly as the review showed it, plans it and saves a copy of
        /// everything it will overwrite. Returns the result when the apply stops here, before writing anything.
        /// </summary>
        public async Task<LooseApplyResult?> PrepareAsync(CancellationToken cancellationToken)
        {
            Report(LooseApplyPhase.Checking, 0, _request.Items.Count);
            if (_owner.OpenSource(_context.Manifest, out var source) is { } sourceBlock)
                return await StopAsync([], [], Block(sourceBlock, null), null);
            _source = source;
            if (_owner.OpenWorkspace(_context.Paths, _sessionId, out var session) is { } workspaceBlock)
                return await StopAsync([], [], Block(workspaceBlock, null), null);
            _session = session;

            var baseline = new List<LooseBaselineEntry>();
            await foreach (var entry in _context.ReadLooseBaselineAsync(cancellationToken))
                baseline.Add(entry);
            var selection = _request.Items.Select(i => i.Selection).ToList();
            var (preflight, observed) = await _owner.JudgeAsync(_context.Manifest, baseline, _source!, _session!,
                selection, LooseHashing.Always, cancellationToken);
            _items = preflight.Items;
            if (preflight.BatchBlock is { } batchBlock)
                return await StopAsync(preflight.Items, [], batchBlock, null);

            // What the user confirmed must still be what the check finds; anything else stops the batch.
            var changes = await _owner._collector.CollectAsync(_sessionId, FolderChangeRefresh.Gesture, cancellationToken);
            var listed = Match(changes.LooseGroup.Changes);
            var unexpected = new List<LooseApplyPreflightItem>();
            for (var i = 0; i < _request.Items.Count; i++)
            {
                if (!AsConfirmed(_request.Items[i], preflight.Items[i], listed[i]))
                    unexpected.Add(preflight.Items[i]);
            }
            if (unexpected.Count > 0)
            {
                return await StopAsync(preflight.Items, unexpected, null!,
                    "Some changes are no longer as you reviewed them, so Zensavex wrote nothing. Review them again.");
            }
            _owner.AfterStep?.Invoke(LooseApplyStep.Checked);

            _plan = BuildPlan(listed!, observed);
            _owner.AfterStep?.Invoke(LooseApplyStep.Planned);

            // The plan and the copies land before the first write, so an interrupted apply can always be put back.
            Report(LooseApplyPhase.SavingRecoveryCopies, 0, _plan.Ops.Count);
            _recovery.Create();
            var planSha = _recovery.WritePlan(_plan);
            _recoveryStarted = true;
            long bytes = 0;
            foreach (var op in _plan.Ops.Where(o => o.RecoveryCopy))
            {
                cancellationToken.ThrowIfCancellationRequested();
                bytes += SaveCopy(op);
            }
            _context.Append(new LooseRecoverySavedJournalRecord(_applyId, planSha, _plan.Ops.Count, _copied.Count, bytes));
            _owner.AfterStep?.Invoke(LooseApplyStep.CopiesSaved);
            return null;
        }

        /// <summary>
        /// Carries out one planned operation on the anchored source. Every write names the identity the entry
        /// must still have, so an entry swapped since the check is refused rather than overwritten.
        /// </summary>
        /// <param name="recordIdentity">Whether the identity of what was written is returned for the journal.</param>
        private OpEffect Execute(LooseApplyOp op, bool recordIdentity)
        {
            var source = _source!;
            var rel = op.RelativePath;
            switch (op.Kind)
            {
                case LooseApplyOpKind.DeleteEntry:
                    source.Delete(rel, IdentityOf(op));
                    return new OpEffect("applied");

                case LooseApplyOpKind.RemoveDirectory:
                    source.DeleteEmptyDirectory(rel);
                    return new OpEffect("applied");

                case LooseApplyOpKind.MakeDirectory:
                    return new OpEffect(source.CreateDirectory(rel, op.Mode) ? "applied" : "already");

                case LooseApplyOpKind.WriteFile:
                {
                    using var content = _session!.OpenRead(op.FromRelativePath ?? rel);
                    var written = source.WriteFile(rel, content,
                        new AnchoredWriteOptions(ReplaceFor(op), op.After.Mode ?? op.Mode, op.After.Sha256, op.TempName));
                    Identities[FolderPathKey.From(rel)] = AnchoredIdentity.Of(written);
                    return new OpEffect("applied", recordIdentity ? LooseApplyIdentity.Of(written) : null);
                }

                case LooseApplyOpKind.CreateLink:
                {
                    var written = source.CreateSymlink(rel, op.After.LinkTarget!, ReplaceFor(op),
                        op.TempName ?? AnchoredWriteOptions.TempNameFor(_applyId, op.OpId));
                    Identities[FolderPathKey.From(rel)] = AnchoredIdentity.Of(written);
                    return new OpEffect("applied", recordIdentity ? LooseApplyIdentity.Of(written) : null);
                }

                case LooseApplyOpKind.RenameCaseOnly:
                    source.RenameCaseOnly(op.FromRelativePath!, rel, IdentityOf(op));
                    return new OpEffect("applied", NonAtomic: !_plan!.CanRenameWithoutReplacing);

                case LooseApplyOpKind.SetExecutable:
                    source.SetExecutable(rel, IsExecutable(op.After), IdentityOf(op));
                    return new OpEffect("applied", Mode: op.After.Mode);

                default:
                    throw Unplannable();
            }
        }
    }
}
