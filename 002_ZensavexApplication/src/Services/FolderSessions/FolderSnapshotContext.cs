using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Zensavex.Application.Dto.FolderSessions;
using Zensavex.Domain.ValueObjects;
using Zensavex.Domain.Dto;

namespace Zensavex.Application.Services.FolderSessions;

/// <summary>
/// Everything the snapshot machinery needs to know about a folder session once built: where its
/// snapshot lives, the folder's case rule and the session's, which of its roots are repositories and
/// which paths are excluded, and the loose baseline it should return to.
/// </summary>
/// <remarks>
/// A manifest arrives as JSON the app wrote, but a manifest can also be restored from a backup or
/// edited by hand. A manifest written for another session is refused, a snapshot that does not name
/// this session's own Git directory and baseline branch is refused, and every root and exclusion is
/// validated before the context is handed back.
/// </remarks>
internal sealed record FolderSnapshotContext(
    Guid SessionId,
    SnapshotRepoLocation Location,
    Sha BaselineCommit,
    FolderPathComparer Comparer,
    FolderPathComparer WorkspaceComparer,
    IReadOnlyList<FolderRepositoryRoot> RepositoryRoots,
    IReadOnlyList<FolderPathKey> Exclusions,
    IReadOnlyList<LooseBaselineEntry> Baseline)
{
	/// <summary>
	/// The message used when the manifest has no snapshot.
	/// </summary>
	private const string NoSnapshotMessage = "This folder session has no snapshot of its loose files.";

	/// <summary>
	/// Builds the context from a manifest and the loose baseline already read for it
	/// (<see cref="FolderSessionLooseBaseline.ReadAsync"/>).
	/// </summary>
	/// <param name="manifest">The manifest.</param>
	/// <param name="paths">The resolved session paths.</param>
	/// <param name="baseline">The baseline entries already read.</param>
	/// <returns>The context.</returns>
	/// <exception cref="System.ArgumentNullException">
	/// <paramref name="manifest"/> is <see langword="null"/>.
	/// </exception>
	/// <exception cref="System.InvalidOperationException">
	/// The manifest has no snapshot - the session is not complete yet.
	/// </exception>
	/// <exception cref="FolderSessionManifestException">
	/// The snapshot's fields are not what a snapshot of this session looks like.
	/// </exception>
	/// <exception cref="FolderSessionPathException">
	/// A root or exclusion in the manifest is not this folder's: one that escapes it, repeats, or nests.
	/// </exception>
	public static FolderSnapshotContext FromManifest(
		FolderSessionManifest manifest,
		FolderSessionPaths paths,
		IReadOnlyList<LooseBaselineEntry> baseline)
	{
		System.ArgumentNullException.ThrowIfNull(manifest);

		// A missing snapshot is an incomplete session rather than tampering, so it raises
		// InvalidOperationException, not a manifest exception.
		ManifestRootSnapshot snapshot = manifest.RootSnapshot ?? throw new System.InvalidOperationException(NoSnapshotMessage);

		if (!IsRecordedSnapshot(snapshot))
		{
			// A snapshot that names another Git directory, another branch or a malformed commit is
			// treated as tampering.
			throw new FolderSessionManifestException(FolderSessionManifestProblem.Tampered);
		}

		// The Sha is built only after IsObjectId has accepted the text, so it always holds 40 or
		// 64 lowercase hex characters.
		return Build(manifest, paths, new Sha(snapshot.BaselineCommit), baseline);
	}

	/// <summary>
	/// Reads the loose baseline the manifest describes at <paramref name="paths"/> and builds the context.
	/// </summary>
	/// <param name="manifest">The manifest.</param>
	/// <param name="paths">The resolved session paths.</param>
	/// <param name="cancellationToken">Cancels the read.</param>
	/// <returns>The context.</returns>
	/// <exception cref="System.ArgumentNullException">
	/// <paramref name="manifest"/> is <see langword="null"/>.
	/// </exception>
	/// <exception cref="System.InvalidOperationException">
	/// The manifest has no snapshot - the session is not complete yet.
	/// </exception>
	/// <exception cref="FolderSessionManifestException">
	/// The snapshot's fields are not what a snapshot of this session looks like.
	/// </exception>
	/// <exception cref="FolderSessionPathException">
	/// A root or exclusion in the manifest is not this folder's.
	/// </exception>
	public static async Task<FolderSnapshotContext> LoadAsync(
		FolderSessionManifest manifest,
		FolderSessionPaths paths,
		CancellationToken cancellationToken = default)
	{
		System.ArgumentNullException.ThrowIfNull(manifest);

		// Checked here as well as in FromManifest so that a session without a snapshot fails
		// before any baseline file is read.
		if (manifest.RootSnapshot is null)
		{
			throw new System.InvalidOperationException(NoSnapshotMessage);
		}

		List<LooseBaselineEntry> baseline = [];

		// The stream is read in full before any validation of roots or the snapshot's fields, so a
		// tampered snapshot is reported only after the baseline has been read; cancellation
		// applies to this read alone.
		await foreach (LooseBaselineEntry entry in FolderSessionLooseBaseline.ReadAsync(paths, manifest, cancellationToken))
		{
			baseline.Add(entry);
		}

		// FromManifest checks the snapshot's fields again; only the null check is repeated here.
		return FromManifest(manifest, paths, baseline);
	}

	/// <summary>
	/// Builds a context for <i>preparing</i> a session's <c>git/</c> - ownership only, no snapshot: the
	/// snapshot does not exist yet.
	/// </summary>
	/// <param name="manifest">The manifest.</param>
	/// <param name="paths">The resolved session paths.</param>
	/// <param name="baseline">The loose files as read at the active source.</param>
	/// <returns>The context.</returns>
	/// <exception cref="FolderSessionPathException">
	/// A root or exclusion in the manifest is not this folder's.
	/// </exception>
	internal static FolderSnapshotContext ForPreparation(
		FolderSessionManifest manifest,
		FolderSessionPaths paths,
		IReadOnlyList<LooseBaselineEntry> baseline)
	{
		// Preparation skips IsRecordedSnapshot entirely, so BaselineCommit is the default Sha and
		// must not be read as a commit.
		return Build(manifest, paths, default, baseline);
	}

	/// <summary>
	/// Builds the ownership a manifest describes, validates its roots and exclusions, and hands back
	/// the comparer they were validated with.
	/// </summary>
	/// <param name="manifest">The manifest.</param>
	/// <returns>The roots, the exclusions, and the comparer.</returns>
	/// <exception cref="FolderSessionPathException">
	/// A root or exclusion is not this folder's: one that escapes it, repeats, or nests.
	/// </exception>
	internal static (IReadOnlyList<FolderRepositoryRoot> RepositoryRoots, IReadOnlyList<FolderPathKey> Exclusions, FolderPathComparer Comparer)
		OwnershipOf(FolderSessionManifest manifest)
	{
		System.ArgumentNullException.ThrowIfNull(manifest);

		// Case-sensitive only when both the source folder and the session are, so that two spellings
		// the session treats as one path resolve into the same root.
		FolderPathComparer comparer = FolderPathComparer.For(manifest.SourceCaseSensitive && manifest.SessionCaseSensitive);

		// Each manifest repository becomes a root at its relative path, keyed by its repository id.
		IReadOnlyList<FolderRepositoryRoot> repositoryRoots = manifest.Repositories
			.Select(r => new FolderRepositoryRoot(r.RepositoryId, FolderPathKey.From(r.RelativePath)))
			.ToList();
		// Exclusions keep the manifest's order; repeats are not removed here but are refused by
		// ValidateRoots.
		IReadOnlyList<FolderPathKey> exclusions = manifest.ExcludedPaths.Select(e => FolderPathKey.From(e.Path)).ToList();

		// No root may be inside another root, no exclusion may be inside either, none may escape the
		// folder, and none may repeat.
		FolderPathOwnership.ValidateRoots(repositoryRoots, exclusions, comparer);

		// The comparer is returned with the lists so callers match paths under the same case rule
		// the roots were validated with.
		return (repositoryRoots, exclusions, comparer);
	}

	/// <summary>
	/// Whether a recorded snapshot is one of this session's: its Git directory, its baseline branch,
	/// and a well-formed baseline commit id.
	/// </summary>
	internal static bool IsRecordedSnapshot(ManifestRootSnapshot snapshot)
	{
		// Ordinal comparison refuses variants such as a capitalised directory or branch name.
		return string.Equals(snapshot.GitDir, "root-git", System.StringComparison.Ordinal)
			&& string.Equals(snapshot.InitialBranch, "zensavex-baseline", System.StringComparison.Ordinal)
			&& IsObjectId(snapshot.BaselineCommit);
	}

	/// <summary>
	/// Whether <paramref name="value"/> is a Git object id: 40 (SHA-1) or 64 (SHA-256) characters, all
	/// of them digits or <b>lowercase</b> hex letters. An id written in capitals is refused.
	/// </summary>
	internal static bool IsObjectId(string value)
	{
		// A null value fails the pattern and yields false rather than throwing. A 40-character id
		// with one uppercase 'A' is refused.
		return value is { Length: 40 or 64 }
			&& value.All(c => (c is >= '0' and <= '9') || (c is >= 'a' and <= 'f'));
	}

	/// <summary>
	/// One file's name on its way to Git: on macOS, re-encoded in the precomposed Unicode form (form C);
	/// on other systems, or when the name cannot be normalized, returned unchanged.
	/// </summary>
	internal static string GitPathOf(string relativePath)
	{
		// Other systems keep the name byte for byte, so a decomposed name there stays decomposed.
		if (!System.OperatingSystem.IsMacOS())
		{
			return relativePath;
		}

		// A valid Unicode string renormalizes; a lone surrogate does not, and is passed through as is.
		try
		{
			// For example, "e" followed by a combining acute accent (two chars) becomes the single
			// precomposed "é" (one char).
			return relativePath.Normalize(NormalizationForm.FormC);
		}
		catch (System.ArgumentException)
		{
			return relativePath;
		}
	}

	/// <summary>
	/// Shared construction. <paramref name="baselineCommit"/> may be unset when building for
	/// preparation.
	/// </summary>
	private static FolderSnapshotContext Build(
		FolderSessionManifest manifest,
		FolderSessionPaths paths,
		Sha baselineCommit,
		IReadOnlyList<LooseBaselineEntry> baseline)
	{
		// Paths and baseline are checked only here, so ForPreparation relies on this for its null
		// checks.
		System.ArgumentNullException.ThrowIfNull(manifest);
		System.ArgumentNullException.ThrowIfNull(paths);
		System.ArgumentNullException.ThrowIfNull(baseline);

		// An empty session id is refused as well as a foreign key; keys must match exactly, so a
		// key differing only in case is refused.
		if (manifest.SessionId == System.Guid.Empty || !string.Equals(manifest.SessionKey, paths.Key, System.StringComparison.Ordinal))
		{
			// Every path in the context roots at the paths' own folder; a manifest written for
			// somewhere else would hand back paths the session does not own.
			throw new System.ArgumentException("The manifest is not this session's.", nameof(manifest));
		}

		(IReadOnlyList<FolderRepositoryRoot> repositoryRoots, IReadOnlyList<FolderPathKey> exclusions, FolderPathComparer comparer) =
			OwnershipOf(manifest);

		// The location follows the session's own case rule, while Comparer combines it with the
		// source's; a session that is case-sensitive over a case-insensitive source gets a
		// case-sensitive location but an insensitive comparer.
		SnapshotRepoLocation location = new(paths.RootGit, paths.WorkspaceRoot, manifest.SessionCaseSensitive);

		return new FolderSnapshotContext(
			manifest.SessionId,
			location,
			baselineCommit,
			comparer,
			FolderPathComparer.For(manifest.SessionCaseSensitive),
			repositoryRoots,
			exclusions,
			baseline);
	}
}
