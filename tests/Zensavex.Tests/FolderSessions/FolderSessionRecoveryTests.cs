/*
 * Tests folder-session recovery and journal durability by driving the real store and recovery
 * service through a harness, resolving services from a new scope at each step. The first two tests
 * use ReviewedSessionAsync to build a session up to review. Each then breaks that session in one
 * way, either an apply left open or a deleted manifest file. They check what
 * ReconcileAtStartupAsync writes on the repository row and which next states remain. The third
 * test writes a journal through a stream whose flush fails once, then checks that the file still
 * reads back as replayable with every line in order.
 */
using Microsoft.Extensions.DependencyInjection;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Application.Services.FolderSessions;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Exceptions;
using Zensavex.Domain.Interfaces;

namespace Zensavex.Tests.FolderSessions;

public class FolderSessionRecoveryTests
{
    [Fact]
    public async Task An_apply_no_process_holds_any_more_is_recovered_back_to_review()
    {
        await using var harness = await FolderSessionHarness.CreateAsync();
        var folderId = await harness.AddFolderAsync();
        var sessionId = await ReviewedSessionAsync(harness, folderId);

        // An apply begins and its process goes away before it ends: the lease and the slot are let go, the
        // session is left Applying.
        await using (var scope = harness.Scope())
        {
            var store = scope.ServiceProvider.GetRequiredService<FolderSessionStore>();
            // The lambda receives the apply id chosen by the store and returns the journal record
            // that opens this loose-files apply.
            var context = await store.BeginApplyAsync(sessionId, FolderSessionApplyKind.LooseFiles, null,
                applyId => new LooseApplyBeginJournalRecord(applyId, 1));
            // Disposal alone, with no completion call before it, is what leaves this apply
            // unfinished for the next step to find.
            await context.DisposeAsync();
        }

        FolderSessionStartupReport report;
        await using (var scope = harness.Scope())
            report = await scope.ServiceProvider.GetRequiredService<IFolderSessionRecoveryService>().ReconcileAtStartupAsync();

        // Reconciliation reports the session under NeedsAttention instead of moving it on; the row
        // checks below show it parked in NeedsRecovery.
        Assert.Contains(report.NeedsAttention, i => i.SessionId == sessionId);
        await using (var scope = harness.Scope())
        {
            var row = await scope.ServiceProvider.GetRequiredService<IFolderSessionRepository>().FindAsync(sessionId);
            Assert.Equal(FolderSessionState.NeedsRecovery, row!.State);
            Assert.Equal(FolderSessionRecoveryReason.MissingProjection, row.RecoveryReason);
            // RecoveryFrom keeps the state the session was caught in, Applying here, alongside the
            // reason MissingProjection.
            Assert.Equal(FolderSessionState.Applying, row.RecoveryFrom);
        }

        // Its reason allows a return to review once the user has looked.
        await using (var scope = harness.Scope())
            await scope.ServiceProvider.GetRequiredService<IFolderSessionRecoveryService>().MarkRecoveredAsync(sessionId);

        // Both the manifest and the repository row are read so the test sees them agree on Review;
        // the manifest must also have dropped its Recovery and ActiveApply entries.
        await using (var scope = harness.Scope())
        {
            var store = scope.ServiceProvider.GetRequiredService<FolderSessionStore>();
            var manifest = await store.ReadManifestAsync(sessionId);
            Assert.Equal(FolderSessionState.Review, manifest.State);
            Assert.Null(manifest.Recovery);
            Assert.Null(manifest.ActiveApply);
            var row = await scope.ServiceProvider.GetRequiredService<IFolderSessionRepository>().FindAsync(sessionId);
            Assert.Equal(FolderSessionState.Review, row!.State);
        }
    }

    [Fact]
    public async Task A_session_whose_manifest_is_gone_is_orphaned_and_only_discard_is_left()
    {
        await using var harness = await FolderSessionHarness.CreateAsync();
        var folderId = await harness.AddFolderAsync();
        var sessionId = await ReviewedSessionAsync(harness, folderId);

        string manifestPath;
        await using (var scope = harness.Scope())
            manifestPath = scope.ServiceProvider.GetRequiredService<FolderSessionStore>().PathsFor(sessionId).Manifest;
        // Only the manifest file is removed; the database row is left as it was, so reconciliation
        // finds a row with nothing behind it.
        File.Delete(manifestPath);

        await using (var scope = harness.Scope())
            await scope.ServiceProvider.GetRequiredService<IFolderSessionRecoveryService>().ReconcileAtStartupAsync();

        await using (var scope = harness.Scope())
        {
            var row = await scope.ServiceProvider.GetRequiredService<IFolderSessionRepository>().FindAsync(sessionId);
            Assert.Equal(FolderSessionState.NeedsRecovery, row!.State);
            Assert.Equal(FolderSessionRecoveryReason.ManifestMissing, row.RecoveryReason);
            // AllowedTargets is a static function of state and reason alone; for NeedsRecovery
            // with ManifestMissing it yields Discarded and nothing else.
            Assert.Equal([FolderSessionState.Discarded],
                Zensavex.Domain.Entities.FolderSession.AllowedTargets(row.State, row.RecoveryReason));

            // Nothing changes a session whose record is missing: it can't be marked as fixed.
            var refused = await Assert.ThrowsAsync<FolderSessionManifestException>(() => scope.ServiceProvider
                .GetRequiredService<IFolderSessionRecoveryService>().MarkRecoveredAsync(sessionId));
            // The service refuses through the manifest layer with Problem Missing, and the next
            // line checks that the entity refuses the same step on its own.
            Assert.Equal(FolderSessionManifestProblem.Missing, refused.Problem);
            Assert.Throws<FolderSessionTransitionException>(() => row.ConfirmRecovered(DateTime.UtcNow));
        }
    }

    [Fact]
    public void A_batch_whose_flush_failed_after_its_lines_landed_keeps_the_journal_replayable()
    {
        // A new file name per run keeps runs from sharing a journal; the finally block deletes it.
        var path = Path.Combine(Path.GetTempPath(), "zensavex-journal-" + Guid.NewGuid().ToString("N"));
        FailingFlushStream? stream = null;
        try
        {
            // Open's last argument builds the stream, and the lambda keeps that stream so the test
            // can arm FailNext after the journal is open.
            using (var journal = FolderSessionJournal.Open(path, null, (p, o) => stream = new FailingFlushStream(p, o)))
            {
                // The disk fills up: the lines are written, the flush throws.
                stream!.FailNext = true;
                // AppendBatch must surface the flush's IOException, yet the same journal object is
                // used again on the next line.
                Assert.Throws<IOException>(() => journal.AppendBatch(
                    [new CleanupRepoJournalRecord("a", "removed"), new CleanupRepoJournalRecord("b", "removed")]));
                // Appending after the failed batch checks that the journal stays usable and that
                // the new line follows the batch's two.
                journal.Append(new CleanupRepoJournalRecord("c", "kept"));
            }

            var read = FolderSessionJournal.Read(path);
            // The read is done from the file after disposal, so keys a, b, c in order show the
            // batch's lines survived the failed flush.
            Assert.True(read.IsReplayable);
            Assert.Equal(["a", "b", "c"], read.Records.Select(r => ((CleanupRepoJournalRecord)r).Key));
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// FailNext is cleared before the throw, so only the one flush after arming fails and later
    /// flushes pass through to FileStream.
    /// </summary>
    private sealed class FailingFlushStream(string path, FileStreamOptions options) : FileStream(path, options)
    {
        public bool FailNext { get; set; }

        public override void Flush(bool flushToDisk)
        {
            if (FailNext)
            {
                FailNext = false;
                throw new IOException("No space left on device.");
            }
            base.Flush(flushToDisk);
        }
    }

    /// <summary>A session of the folder that was prepared, ran its agent and is waiting for review.</summary>
    private static async Task<Guid> ReviewedSessionAsync(FolderSessionHarness harness, Guid folderId)
    {
        // The id is chosen here and put in the request, so the caller knows it without reading
        // anything back from the store.
        var sessionId = Guid.NewGuid();
        await using var scope = harness.Scope();
        var store = scope.ServiceProvider.GetRequiredService<FolderSessionStore>();
        await using var context = await store.CreateAsync(
            new FolderSessionBeginRequest(sessionId, folderId, "review me", [], [], true, true, "claude", "claude",
                null, string.Empty),
            harness.Source, null);
        // The three transitions run in this order, each as a callback given the session and a
        // time, taking it from created to agent ended.
        await context.TransitionAsync((s, at) => s.MarkReady(at));
        await context.TransitionAsync((s, at) => s.MarkRunning(at));
        await context.TransitionAsync((s, at) => s.MarkAgentEnded(at));
        return sessionId;
    }
}
