namespace Zensavex.Git.FileSystem;

using Zensavex.Domain.Dto;
using Zensavex.Domain.Enums;
using Zensavex.Domain.Interfaces;
using Zensavex.Git.Native;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>
/// Local state under the contract of <see cref="IFolderFileSystem"/>. The planning surface
/// never resolves a path through a link by accident: paths are checked link by link, down to
/// the final component.
/// </summary>
[SuppressMessage("Style", "IDE0011:Add braces", Justification = "Converted File")]
[SuppressMessage("Style", "IDE0010:Add missing cases", Justification = "Converted File")]
[SuppressMessage("Style", "IDE0071:Simplify interpolation", Justification = "Conversion")]
public sealed class FolderFileSystem : IFolderFileSystem
{
	/// <summary>
	/// One mebibyte: 1024 * 1024 = 1,048,576 bytes of read buffer per copy stream.
	/// </summary>
	private const int CopyBufferSize = 1024 * 1024;
	/// <summary>
	/// Shared limit for both resolvers; exceeding it throws instead of looping on a link cycle.
	/// </summary>
	private const int MaxLinkHops = 32;
	private const uint UserImmutable = 0x00000002;
	private const uint SystemImmutable = 0x00020000;
	private const uint Dataless = 0x40000000;
	private const FileAttributes RecallOnOpen = (FileAttributes)0x00040000;
	private const FileAttributes RecallOnDataAccess = (FileAttributes)0x00400000;
	private readonly NoFollowNative.NativeFileAbi _abi;

	public FolderFileSystem() : this(NoFollowNative.CurrentAbi)
	{
	}

	internal FolderFileSystem(NoFollowNative.NativeFileAbi abi)
		=> this._abi = abi;

	/// <summary>Seam for tests that exercise the exchange path across filesystems.</summary>
	internal bool? RenameWithoutReplacingOverride { get; init; }

	/// <summary>
	/// Every failure that is not a missing path or an access denial surfaces as the raw native
	/// exception.
	/// </summary>
	public string Canonicalize(string path)
	{
		var full = PrepareFullPath(path);
		try
		{
			return CanonicalizeCore(full);
		}
		catch (NoFollowViolationException violation)
		{
			throw Translate(violation);
		}
	}

	/// <summary>
	/// Attributes of <paramref name="fullPath"/> with a link as a link. Unlike
	/// <see cref="Canonicalize"/> this stops at every component, so a link can be deleted or
	/// recreated without ever dereferencing it.
	/// </summary>
	public FolderEntryStat Lstat(string fullPath)
	{
		var full = PrepareFullPath(fullPath);
		if (this._abi == NoFollowNative.NativeFileAbi.Unknown)
			throw NoFollowNative.UnknownLayout();
		try
		{
			return this._abi == NoFollowNative.NativeFileAbi.Windows ? LstatWindows(full) : LstatUnix(full);
		}
		catch (NoFollowViolationException violation)
		{
			throw Translate(violation);
		}
	}

	/// <summary>
	/// Opens with O_NOFOLLOW, so a link put where the file was is refused and never read through;
	/// other processes can keep writing, renaming or deleting the file while it is copied.
	/// </summary>
	public Stream OpenForCopy(string fullPath)
	{
		var full = PrepareFullPath(fullPath);
		try
		{
			return new FileStream(this._abi == NoFollowNative.NativeFileAbi.Windows
				? NoFollowNative.OpenWindows(Path.GetFullPath(full), directory: false)
				: NoFollowNative.Own(NoFollowNative.Open(full, NoFollowNative.NoFollow | NoFollowNative.CloseOnExec)),
				FileAccess.Read, CopyBufferSize);
		}
		catch (NoFollowViolationException violation)
		{
			throw Translate(violation);
		}
	}

	/// <summary>
	/// Commits a file over <paramref name="targetPath"/> atomically. On Windows the replacement
	/// with POSIX semantics is tried first; when it is not available, the file is moved over
	/// the target.
	/// </summary>
	public void ReplaceFile(string sourcePath, string targetPath)
	{
		var source = PrepareFullPath(sourcePath);
		var target = PrepareFullPath(targetPath);
		if (OperatingSystem.IsWindows())
		{
			try
			{
				// A false result means the POSIX-semantics replacement is unavailable, so control
				// falls through to the move below; an error it raises is translated instead.
				if (NoFollowNative.TryReplaceWithPosixSemantics(Path.GetFullPath(source), Path.GetFullPath(target)))
					return;
			}
			catch (NoFollowViolationException violation)
			{
				throw TranslateReplace(violation);
			}
		}
		// Also the only route on non-Windows systems, where a rename over an existing target
		// replaces it in one step.
		File.Move(source, target, overwrite: true);
	}

	/// <summary>
	/// Commit failures come from renaming inside the already prepared folder, so they are named
	/// for that step instead of borrowing the phrasing of a foreign-path error.
	/// </summary>
	private static Exception TranslateReplace(NoFollowViolationException violation)
	{
		if (NoFollowNative.IsNotFoundError(violation.Error))
			return new FileNotFoundException("The file to move does not exist.", violation);
		if (NoFollowNative.IsAccessDeniedError(violation.Error))
			return new UnauthorizedAccessException("Access to the path was denied.", violation);
		// Builds a Win32-style HRESULT: the facility bits 0x80070000 are combined with the low 16
		// bits of the code, so error 5 becomes 0x80070005.
		return new IOException(
			"Zensavex could not replace a file.",
			violation.Error == 0 ? violation.HResult : unchecked((int)0x80070000) | (violation.Error & 0xFFFF));
	}

	/// <summary>
	/// Containment of an unresolved path has to mirror what the kernel will do once the path is
	/// resolved, because the two answers diverge exactly where the confinement check matters.
	/// Windows normalizes ".." lexically before it resolves links, so there the path is
	/// normalized first. POSIX resolves links as it walks, so its check is the component walk
	/// instead.
	/// </summary>
	public string ResolveForContainment(string fullPath)
	{
		var full = PrepareFullPath(fullPath);
		if (!OperatingSystem.IsWindows())
			return ResolveAsTheKernelDoes(full);
		return ResolveLexicallyFirst(full);
	}

	/// <summary>
	/// Normalizes the path lexically, then follows link relations one at a time until the path
	/// resolves or the hop limit is reached.
	/// </summary>
	private string ResolveLexicallyFirst(string path)
	{
		var current = Path.GetFullPath(path);
		// Runs MaxLinkHops + 1 times, so up to 33 resolution attempts happen before giving up.
		for (var hop = 0; hop <= MaxLinkHops; hop++)
		{
			var resolved = ResolveOnce(current, out var relinked);
			if (resolved is not null)
				return resolved;
			// ResolveOnce always sets relinked when it returns null.
			current = relinked!;
		}
		throw TooManyLinks();
	}

	/// <summary>
	/// Resolves link by link, the way the kernel does, but from a path that has not had ".."
	/// removed from it yet: a pending ".." applies to whatever a link points at, not to the link
	/// itself. Lexical normalization up front gives a different answer for
	/// "T\.." when T is a link, which is wrong as well as unsafe.
	/// </summary>
	[SuppressMessage("Performance", "CA1859:Use concrete types when possible for improved performance", Justification = "Simplicity")]
	[SuppressMessage("Style", "IDE0042:Deconstruct variable declaration", Justification = "Simplicity")]
	private string ResolveAsTheKernelDoes(string path)
	{
		var root = Path.GetPathRoot(path) ?? throw Unresolvable();
		// The root is canonicalized once; rooted link targets restart here rather than at the raw
		// root text.
		var volume = CanonicalizeOrThrow(root);
		var current = volume;
		// Stored last to first so the next component is always on top.
		var pending = new Stack<string>();
		PushComponents(pending, path[root.Length..]);
		var hops = 0;
		while (pending.Count > 0)
		{
			var component = pending.Pop();
			if (component is "" or ".")
				continue;
			if (component == "..")
			{
				// Applied after links before it were already followed, so ".." leaves the target's
				// folder, not the link's. At the volume root GetDirectoryName returns null and the
				// path stays at the root.
				current = Path.GetDirectoryName(current) ?? current;
				continue;
			}
			var step = Path.Combine(current, component);
			var entry = Lstat(step);
			if (entry.Kind == FolderObjectType.Symlink)
			{
				if (++hops > MaxLinkHops)
					throw TooManyLinks();
				var target = entry.LinkTarget;
				if (string.IsNullOrEmpty(target))
					throw Unresolvable();
				// The target's components go on top, so they are walked before the rest of the
				// original path.
				PushComponents(pending, target);
				// A rooted target restarts at the volume; a relative one at the link's own folder.
				if (Path.IsPathRooted(target))
					current = volume;
				continue;
			}
			// Once a component is missing, nothing past it can be a link, so the remainder is
			// collapsed lexically against the last existing folder.
			if (!entry.Exists)
			{
				var tail = new List<string> { component };
				while (pending.Count > 0)
				{
					var rest = pending.Pop();
					if (rest is "" or ".")
						continue;
					if (rest != "..")
					{
						tail.Add(rest);
					}
					else if (tail.Count > 0)
					{
						// A ".." cancels the previous missing component; only when none remain
						// does it climb above the existing folder.
						tail.RemoveAt(tail.Count - 1);
					}
					else
					{
						current = Path.GetDirectoryName(current) ?? current;
					}
				}
				// The existing prefix is canonicalized; the missing tail is appended as written.
				return tail.Count == 0 ? CanonicalizeOrThrow(current) : Path.Combine([CanonicalizeOrThrow(current), .. tail]);
			}
			current = step;
		}
		return CanonicalizeOrThrow(current);
	}

	// Pushed so the leftmost component is popped first.
	private static void PushComponents(Stack<string> pending, string path)
	{
		// Splits only on '/'; this walker runs only on non-Windows systems.
		var parts = path.Split('/');
		for (var i = parts.Length - 1; i >= 0; i--)
			pending.Push(parts[i]);
	}

	private static string CanonicalizeOrThrow(string full)
	{
		try
		{
			return CanonicalizeCore(full);
		}
		catch (NoFollowViolationException violation)
		{
			throw Translate(violation);
		}
	}

	private static IOException TooManyLinks()
		=> new("A path passes through too many links to resolve.");

	/// <summary>
	/// Resolves one link relation. Returns the canonical path when the path reaches an existing
	/// file on its own, or null when a link intervenes and resolution must run again against the
	/// returned target. A relative link target is joined to the link's canonical parent, and the
	/// missing textual tail is appended again.
	/// </summary>
	private string? ResolveOnce(string path, out string? relinked)
	{
		var tail = new Stack<string>();
		var full = path;
		while (true)
		{
			// The common case: the whole path exists and canonicalizes in one call.
			if (TryCanonicalize(full, out var canonical))
			{
				relinked = null;
				return Append(canonical, tail);
			}
			var stat = Lstat(full);
			// A link with a null target falls through and is treated as an existing entry, which
			// throws Unresolvable.
			if (stat.Kind is FolderObjectType.Symlink or FolderObjectType.Junction)
			{
				var target = stat.LinkTarget;
				if (target is not null)
				{
					var parent = Path.GetDirectoryName(full) ?? throw Unresolvable();
					// A relative target is joined to the link's canonical parent, because the
					// parent itself may sit behind another link.
					var resolvedParent = Path.IsPathRooted(target) ? target : Path.Combine(Canonicalize(parent), target);
					relinked = Append(Path.GetFullPath(resolvedParent), tail);
					return null;
				}
			}
			// The entry exists but canonicalization failed for a reason other than not-found, and
			// it is not a followable link.
			if (stat.Exists)
				throw Unresolvable();
			var up = Path.GetDirectoryName(full);
			if (up is null)
				throw Unresolvable();
			// Missing components are pushed leaf first, so the nearest one to the root pops first
			// when appended.
			tail.Push(Path.GetFileName(full));
			full = up;
		}
	}

	private static IOException Unresolvable()
		=> new("A path could not be resolved.");

	/// <summary>
	/// On Unix the protected alias is mapped before realpath; on Windows the final path of an open
	/// handle is used.
	/// </summary>
	private static string CanonicalizeCore(string full)
	{
		if (!OperatingSystem.IsWindows())
			return NoFollowNative.ResolveRealPath(NoFollowNative.MapProtectedAlias(full));
		return NoFollowNative.FinalPath(Path.GetFullPath(full));
	}

	private static bool TryCanonicalize(string full, out string canonical)
	{
		try
		{
			canonical = CanonicalizeCore(full);
			return true;
		}
		catch (NoFollowViolationException violation) when (NoFollowNative.IsNotFoundError(violation.Error))
		{
			canonical = string.Empty;
			return false;
		}
		catch (NoFollowViolationException violation)
		{
			throw Translate(violation);
		}
	}

	public IFolderTree OpenTree(string canonicalRoot)
	{
		var root = PrepareFullPath(canonicalRoot);
		if (this._abi == NoFollowNative.NativeFileAbi.Unknown)
			throw NoFollowNative.UnknownLayout();
		return FolderTree.Open(root, this._abi, this.RenameWithoutReplacingOverride);
	}

	private FolderEntryStat LstatUnix(string path)
	{
		// A null stat means the entry does not exist, which is reported as Absent rather than
		// thrown.
		if (NoFollowNative.Lstat(path, this._abi) is not { } stat)
			return FolderEntryStat.Absent;
		return UnixEntry(stat, () => NoFollowNative.ReadLinkTarget(path));
	}

	internal static FolderEntryStat UnixEntry(NoFollowNative.UnixStat stat, Func<string> linkTarget)
	{
		var kind = UnixKind(stat.Mode);
		var symlink = kind == FolderObjectType.Symlink;
		return new FolderEntryStat(
			kind,
			kind == FolderObjectType.Directory ? 0 : stat.Size,
			FromUnixTime(stat.ModifiedSeconds, stat.ModifiedNanoseconds),
			(int)stat.Mode & 0xFFF,
			stat.Device,
			stat.Inode,
			UnicodeAffecting: false,
			LinkTarget: symlink ? linkTarget() : null,
			ReadOnly: !symlink && (stat.Mode & 0x80u) == 0,
			IsProtected: (stat.Flags & (UserImmutable | SystemImmutable)) != 0,
			IsCloudOnly: (stat.Flags & Dataless) != 0)
		{
			// A link count too large for the field saturates instead of wrapping.
			LinkCount = (uint)Math.Min(stat.Links, uint.MaxValue),
		};
	}

	internal static FolderObjectType UnixKind(uint mode) => (mode & 0xF000) switch
	{
		0x8000 => (mode & 0x40) != 0 ? FolderObjectType.Executable : FolderObjectType.File,
		0x4000 => FolderObjectType.Directory,
		0xA000 => FolderObjectType.Symlink,
		_ => FolderObjectType.Unsupported,
	};

	/// <summary>
	/// Attributes and times come from the same handle: read through the path instead, a rename
	/// between the enumeration and these calls would attribute this path's bytes to whatever now
	/// lives there.
	/// </summary>
	private static FolderEntryStat LstatWindows(string path)
	{
		if (NoFollowNative.GetWindowsEntry(Path.GetFullPath(path)) is not { } on)
			return FolderEntryStat.Absent;
		// Device and inode are zero here, so Windows entries cannot be compared by identity
		// through these fields.
		return WindowsEntry(on.Attributes, on.Size, on.LastWriteUtc, on.ReparseTag, 0, 0, path);
	}

	internal static FolderEntryStat WindowsEntry(
		FileAttributes attributes, long size, DateTime lastWriteUtc, uint reparseTag, ulong device, ulong inode, string fullPath)
	{
		var isDirectory = (attributes & FileAttributes.Directory) != 0;
		var kind = KindForReparseTag(reparseTag, isDirectory);
		var symlink = kind is FolderObjectType.Symlink or FolderObjectType.Junction;
		return new FolderEntryStat(
			kind,
			isDirectory || symlink ? 0 : size,
			lastWriteUtc,
			null,
			device,
			inode,
			UnicodeAffecting: symlink && (kind == FolderObjectType.Junction || isDirectory),
			LinkTarget: symlink ? WindowsLinkTarget(fullPath, isDirectory) : null,
			ReadOnly: (attributes & FileAttributes.ReadOnly) != 0,
			IsProtected: false,
			IsCloudOnly: (attributes & (FileAttributes.Offline | RecallOnOpen | RecallOnDataAccess)) != 0);
	}

	/// <summary>
	/// The reparse tag settles the kind; the directory attribute only chooses between file and
	/// directory when the tag does not make the entry a link or an unsupported object.
	/// </summary>
	internal static FolderObjectType KindForReparseTag(uint tag, bool isDirectory)
	{
		var notALink = isDirectory ? FolderObjectType.Directory : FolderObjectType.File;
		if (tag == 0)
			return notALink;
		if (tag == 0xA0000003u)
			return FolderObjectType.Junction;
		if (tag == 0xA000000Cu)
			return FolderObjectType.Symlink;
		// Any other name surrogate redirects somewhere this layer does not follow.
		if ((tag & 0x20000000u) != 0)
			return FolderObjectType.Unsupported;
		// Only data-only tags that are not name surrogates leave the entry as a plain file or
		// directory.
		if (!NoFollowNative.IsDataOnlyReparseTag(tag))
			return FolderObjectType.Unsupported;
		return notALink;
	}

	private static string WindowsLinkTarget(string path, bool isDirectory)
	{
		try
		{
			// Reads the stored target text without resolving it.
			return isDirectory ? new DirectoryInfo(path).LinkTarget! : new FileInfo(path).LinkTarget!;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// Keeps the original HResult so the platform error code survives the new message.
			throw new IOException("Zensavex could not read where a link points.", ex.HResult);
		}
	}

	private static string PrepareFullPath(string path)
	{
		ArgumentException.ThrowIfNullOrEmpty(path);
		// Rejected before reaching native calls, where a NUL would end the string early.
		if (path.Contains('\0'))
			throw new ArgumentException("A path must not contain a NUL character.", nameof(path));
		if (!Path.IsPathFullyQualified(path))
			throw new ArgumentException("The path must be absolute.", nameof(path));
		var full = path;
		// Trims repeated separators: "/a/b//" becomes "/a/b". A bare root keeps its separator
		// because TrimEndingDirectorySeparator leaves roots alone.
		while (true)
		{
			var trimmed = Path.TrimEndingDirectorySeparator(full);
			if (trimmed.Length == full.Length)
				return full;
			full = trimmed;
		}
	}

	/// <summary>Stored last to first so the next component to apply is always on top.</summary>
	private static string Append(string root, Stack<string> tail)
		=> tail.Count == 0 ? root : Path.Combine([root, .. tail]);

	private static DateTime FromUnixTime(long seconds, long nanoseconds)
	{
		// Seconds outside the range of DateTime clamp to its ends.
		if (seconds < -62135596800L)
			return DateTime.MinValue;
		// 253402300799 is 9999-12-31T23:59:59. Clamping here also keeps the multiplication below
		// from overflowing.
		if (seconds >= 253402300799L)
			return DateTime.MaxValue;
		// Nanoseconds are truncated to 100 ns ticks: 1,500 ns becomes 15 ticks.
		return DateTime.UnixEpoch.AddTicks((seconds * TimeSpan.TicksPerSecond) + (nanoseconds / 100));
	}

	private static Exception Translate(NoFollowViolationException violation)
	{
		if (NoFollowNative.IsNotFoundError(violation.Error))
			return new FileNotFoundException("The path does not exist.", violation);
		if (NoFollowNative.IsAccessDeniedError(violation.Error))
			return new UnauthorizedAccessException("Access to the path was denied.", violation);
		return violation;
	}
}
