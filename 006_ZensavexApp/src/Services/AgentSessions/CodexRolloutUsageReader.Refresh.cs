using System.IO;

namespace Zensavex.App.Services.AgentSessions;

// Written from its callers in ReadTree: brings one cached rollout up to date with its file.
public sealed partial class CodexRolloutUsageReader {
    /// <summary>
    /// Brings <paramref name="file"/>'s facts up to the file's current length. The first pass walks
    /// backward from the end; later passes read only what was appended since <see cref="RolloutFile.Offset"/>:
    /// forward record by record, or, with <paramref name="skipStaleTail"/>, backward from the end to the
    /// first figure (the appended middle is not read). <paramref name="readBaseline"/> makes the
    /// backward walk also find the live turn context (model and effort). A spawned thread's inherited
    /// figure is measured once per life of the file. Called under the file's gate.
    /// </summary>
    private void Refresh(RolloutFile file, bool readBaseline, bool skipStaleTail, CancellationToken ct) {
        using var handle = File.OpenHandle(file.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        long length = RandomAccess.GetLength(handle);
        // A file shorter than what was already read was truncated or replaced: start over.
        if (length < file.Offset || length < file.HeadOffset) {
            file.Reset();
        }

        file.Meta ??= GetMeta(file.Path);
        using var window = new LineWindow(handle);

        if (!file.Scanned) {
            file.Facts = ScanBackward(window, length, 0, RolloutFacts.Empty, readBaseline, out long consumed, ct);
            file.Offset = consumed;
            file.Scanned = true;
        } else if (length > file.Offset) {
            if (skipStaleTail) {
                file.Facts = ScanBackward(window, length, file.Offset, file.Facts, readBaseline, out long consumed, ct);
                file.Offset = consumed;
            } else {
                RolloutFacts facts = file.Facts.Clone();
                file.Offset = ScanForward(window, file.Offset, length, facts, ct);
                file.Facts = facts;
            }
        }

        RefreshBaseline(file, window, length, ct);
    }
}
